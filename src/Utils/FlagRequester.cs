/*
 * Questions and messages from the installer to its UI. The running task hands each request to
 * the UI through OnMessageRequested and waits until the UI calls Answer on it.
 */
using System;
using System.Threading.Tasks;

namespace InstallerLib.Utils.FlagRequester
{
    public enum EMessageRequestStyle { None, Normal, Warn, Error }

    public enum EMessageRequestType { Ok, OkCancel, YesNo }

    public class MessageRequest
    {
        private readonly TaskCompletionSource<bool?> _answer = new TaskCompletionSource<bool?>();

        public string Message { get; set; }
        public string Title { get; set; }
        public EMessageRequestStyle MessageRequestStyle { get; set; }
        public EMessageRequestType MessageRequestType { get; set; }

        /// <summary>
        /// Called by the UI: true for Ok/Yes, false for Cancel/No, null when the box was closed
        /// without a choice.
        /// </summary>
        public void Answer(bool? answer) => _answer.TrySetResult(answer);

        internal bool? WaitForAnswer() => _answer.Task.Result;
    }

    public class MessageBoxHandler
    {
        /// <summary>
        /// Raised on the installer's thread for every request; the installer waits until the
        /// request is answered.
        /// </summary>
        public event EventHandler<MessageRequest> OnMessageRequested;

        public void DisplayMessage(MessageRequest request) => Ask(request);

        /// <summary>
        /// Returns the preset option value when the caller gave one; otherwise asks the UI and
        /// returns its answer, or defaultValue when the UI closed the box without a choice.
        /// </summary>
        public bool RequestFlag(bool? optionValue, MessageRequest request, bool defaultValue)
        {
            if (optionValue.HasValue)
                return optionValue.Value;

            return Ask(request) ?? defaultValue;
        }

        private bool? Ask(MessageRequest request)
        {
            OnMessageRequested?.Invoke(this, request);
            return request.WaitForAnswer();
        }
    }
}
