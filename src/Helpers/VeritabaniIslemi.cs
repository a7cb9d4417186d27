using System.Transactions;

namespace DorraTor.Helpers
{
    /// <summary>
    /// One database transaction around the statements of a job: the connection opened inside it enlists,
    /// Complete commits it, and leaving it without Complete rolls every statement back.
    /// </summary>
    public static class VeritabaniIslemi
    {
        /// <summary>
        /// Required joins an enclosing scope, and async flow keeps the transaction across awaits.
        /// ReadCommitted replaces the Serializable default.
        /// </summary>
        public static TransactionScope Baslat() => new TransactionScope(TransactionScopeOption.Required,
            new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted }, TransactionScopeAsyncFlowOption.Enabled);
    }
}
