/*
 * Classifies a status as terminal when it is Succeeded, Failed or Cancelled. Every other value is
 * not terminal.
 */
namespace ELM.Model.Transactions
{
    public static class TransactionStatusExtensions
    {
        public static bool IsTerminal(this TransactionStatus status)
        {
            return status == TransactionStatus.Succeeded || status == TransactionStatus.Failed || status == TransactionStatus.Cancelled;
        }
    }
}
