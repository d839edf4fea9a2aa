using System.Threading;

namespace TaleWeaveLegacy {
    /// <summary>
    /// One streaming chat request, cancelled by chat-cancel, by its time limit or when the form closes.
    /// </summary>
    sealed class RequestTask {
        public readonly CancellationTokenSource cancel = new CancellationTokenSource();
    }
}
