/*
 * Sends a core message asynchronously and yields a typed core response.
 */
using System.Threading.Tasks;

namespace Reaver.Core.Interface
{
    public interface ICoreClient
    {
        Task<U> SendAsync<T, U>(T request, bool withResponse = true) where T : CoreMessage where U : CoreResponse;
    }
}
