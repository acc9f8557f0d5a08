/*
 * Declares the provider, connection-kind and sale-outcome enumerations, and the asynchronous sale
 * contract that each terminal implements.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PosConnector
{
    /// <summary>درگاه‌های کارت‌خوان.</summary>
    public enum PosProvider
    {
        /// <summary>
        /// Values are explicit and out of declaration order, so each provider is identified by its
        /// number, not its position.
        /// </summary>
        Saman = 5,
        Parsian = 4,
        AsanPardakht = 1,
        BehPardakht = 2,
        ShahrPax = 3,
        Sadad = 7,
        Simulator = 6
    }

    public enum PosConnectionKind
    {
        Lan = 0,
        Serial = 1
    }

    /// <summary>
    /// نتیجه فروش.
    /// </summary>
    public enum PosOutcome
    {
        Approved = 0,
        /// <summary>مسیر پاسخ: رد.</summary>
        Declined = 1,
        NotSent = 2,
        Uncertain = 3
    }

    public interface IPosTerminal
    {
        PosProvider Provider { get; }
        Task<PosSaleResult> SaleAsync(PosSaleRequest request, CancellationToken cancellationToken = default(CancellationToken));
    }
}
