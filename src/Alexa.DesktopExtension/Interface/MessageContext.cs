/*
 * A class with no members, so an instance holds no data.
 */
namespace Reaver.Core.Interface
{
    public class MessageContext
    {
    }
}
