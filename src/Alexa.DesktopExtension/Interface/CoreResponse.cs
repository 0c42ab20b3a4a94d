/*
 * Response base carrying only a settable IsSuccessful flag, default false.
 */
namespace Reaver.Core.Interface
{
    public abstract class CoreResponse
    {
        public bool IsSuccessful { get; set; }
    }
}
