namespace ELM.Model.Transactions
{
    /// <summary>
    /// Lifecycle state of one device transaction.
    /// </summary>
    public enum TransactionStatus
    {
        Pending,
        Running,
        Retrying,
        Succeeded,
        Failed,
        Cancelled
    }
}
