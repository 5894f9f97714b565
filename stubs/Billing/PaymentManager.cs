/*
 * Stand-in for the billing service, which is not rebuilt. It never reports an order as paid:
 * every order is "pending" until PaymentConfig.PollTimeoutSeconds after it was first asked
 * about, and "expired" from then on.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace NorlaTro.Utils
{
    public static class PaymentConfig
    {
        public static int PollIntervalMs { get; set; } = 2000;
        public static int PollTimeoutSeconds { get; set; } = 300;
    }

    public static class PaymentManager
    {
        private static readonly ConcurrentDictionary<string, DateTime> _firstAsked = new ConcurrentDictionary<string, DateTime>();

        public static Task<string> CheckPaymentStatusAsync(string orderId)
        {
            DateTime first = _firstAsked.GetOrAdd(orderId ?? "", _ => DateTime.Now);
            bool expired = (DateTime.Now - first).TotalSeconds >= PaymentConfig.PollTimeoutSeconds;
            return Task.FromResult(expired ? "expired" : "pending");
        }
    }
}
