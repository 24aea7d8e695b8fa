/*
 * Declares an asynchronous, cancellable source that produces a HardwareReport.
 */
using System.Threading;
using System.Threading.Tasks;
using Fensara.SpecChecker.Models;

namespace Fensara.SpecChecker.Services;

public interface IHardwareCollector
{
    Task<HardwareReport> CollectAsync(CancellationToken cancellationToken = default);
}
