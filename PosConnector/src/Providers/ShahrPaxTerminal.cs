/*
 * Runs one purchase over a serial port through PosCommunicator. ValidateSettings limits ComNumber
 * to 1 to 10, and ExecuteSale rejects amounts that do not fit an int before sending the purchase.
 * The CommandResult and the bank action code from the TransactionResult are then combined into a
 * PosSaleResult.
 */
using System;
using Nortalia.PosCommunicatorLib;

namespace PosConnector.Providers
{
    public sealed class ShahrPaxTerminal : PosTerminalBase
    {
        public ShahrPaxTerminal(PosConnectionSettings settings) : base(settings) { }
        public override PosProvider Provider { get { return PosProvider.ShahrPax; } }

        protected override string ValidateSettings()
        {
            // ComNumber must be 1 to 10 inclusive. It is later cast to COMPort as ComNumber - 1,
            // so 1 becomes the enum value 0.
            if (Settings.ComNumber < 1 || Settings.ComNumber > 10)
            {
                return "کارتخوان شهر/PAX فقط از پورت سریال COM1 تا COM10 پشتیبانی می‌کند؛ ComNumber را تنظیم کنید.";
            }
            return null;
        }

        /// <summary>
        /// True only when the command succeeded and the action code is exactly 0. A null code never
        /// approves.
        /// </summary>
        public static bool IsBankApproved(bool commandSucceeded, int? bankActionCode)
        {
            return commandSucceeded && bankActionCode == 0;
        }
        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            // Checked before any port is opened, because the cast to int below would otherwise not
            // preserve the amount.
            if (request.Amount > int.MaxValue) { return PosSaleResult.NotSent(Provider, "مبلغ برای کارتخوان PAX خارج از محدوده پشتیبانی دستگاه است.", null); }
            CommandResult commandResult;
            TransactionResult transactionResult;
            try
            {
                var communicator = new PosCommunicator((COMPort)(Settings.ComNumber - 1));
                // An exception from opening or sending is Uncertain, since the code cannot tell
                // whether the device received the purchase.
                commandResult = communicator.SendPurchaseCommand((int)request.Amount, out transactionResult);
            }
            catch (Exception exception) { return PosSaleResult.Uncertain(Provider, "نتیجه پرداخت کارتخوان PAX قطعی نیست؛ تراکنش را تطبیق دهید.", exception); }

            // transactionResult may be null, in which case code stays null and Ok alone does not
            // count as approved, nor NOK alone as declined.
            var code = transactionResult == null ? (int?)null : transactionResult.P39_ActionCode;
            // The order matters. Approval wins, then SerialPortError is NotSent, then user cancel
            // or NOK with an action code is Declined, and everything else is Uncertain. For
            // example, Ok with action code 51 is neither approved nor a listed failure, so it ends
            // Uncertain.
            var approved = IsBankApproved(commandResult == CommandResult.Ok, code);
            PosOutcome outcome;
            if (approved)
            {
                outcome = PosOutcome.Approved;
            }
            else if (commandResult == CommandResult.SerialPortError)
            {
                outcome = PosOutcome.NotSent;
            }
            else if (commandResult == CommandResult.CanceledByUser || (commandResult == CommandResult.NOK && code.HasValue))
            {
                outcome = PosOutcome.Declined;
            }
            else
            {
                outcome = PosOutcome.Uncertain;
            }

            // ProviderCode and the fallback message are the CommandResult name. TerminalId is
            // built from the port, e.g. "PAX|COM|3" for ComNumber 3.
            return new PosSaleResult
            {
                Outcome = outcome,
                ProviderCode = commandResult.ToString(),
                ReasonCode = code.HasValue ? code.Value.ToString() : null,
                Message = approved ? "عملیات پرداخت با موفقیت انجام شد"
                    : commandResult == CommandResult.NOK ? "پاسخ بانکی کارتخوان پرداخت را تأیید نکرده است؛ تراکنش را پیش از پرداخت مجدد بررسی کنید."
                    : commandResult.ToString(),
                TerminalId = "PAX|COM|" + Settings.ComNumber.ToString(),
                ReferenceNumber = transactionResult == null ? null : transactionResult.P37_RetrievalReferenceNumber,
                TraceNumber = transactionResult == null ? null : transactionResult.P11_SystemTraceAuditNumber
            };
        }
    }
}
