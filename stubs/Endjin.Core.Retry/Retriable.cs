// Stand-in for the Endjin.Core.Retry library, which no package registry serves here.
// Only the members FileSynchronizer calls: Retriable.RetryAsync with a Count strategy and an
// AnyException policy. It really retries: a failed call whose exception the policy accepts is
// run again until the strategy has no tries left, then the last exception is thrown.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Endjin.Core.Retry
{
    public interface IRetryStrategy
    {
        /// <summary>True while another try may follow the given number of tries made.</summary>
        bool CanRetry(int triesMade);
    }

    public interface IRetryPolicy
    {
        bool CanRetry(Exception exception);
    }

    public static class Retriable
    {
        public static async Task<T> RetryAsync<T>(Func<Task<T>> func, CancellationToken cancellationToken, IRetryStrategy strategy, IRetryPolicy policy)
        {
            for (int triesMade = 1; ; triesMade++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await func().ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested && policy.CanRetry(ex) && strategy.CanRetry(triesMade))
                {
                }
            }
        }
    }
}

namespace Endjin.Core.Retry.Strategies
{
    /// <summary>Allows the given number of tries in all.</summary>
    public class Count : IRetryStrategy
    {
        private readonly int _maxTries;

        public Count(int maxTries)
        {
            _maxTries = maxTries;
        }

        public bool CanRetry(int triesMade) => triesMade < _maxTries;
    }
}

namespace Endjin.Core.Retry.Policies
{
    /// <summary>Retries on any exception.</summary>
    public class AnyException : IRetryPolicy
    {
        public bool CanRetry(Exception exception) => true;
    }
}
