/*
 * Contract for a unit of asynchronous work that also exposes a JobSection value.
 */
using System.Threading.Tasks;

namespace BRADAZA.Monitor.ProxyStream
{
    public interface IJob
    {
        Task RunJob();
        JobSection JobSection { get; }
    }
}
