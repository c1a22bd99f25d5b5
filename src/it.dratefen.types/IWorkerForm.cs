/*
 * Declares the progress, message and form show and hide callbacks a caller supplies, as
 * ConsoleWorker does.
 */
namespace it.dratefen.types
{
    public interface IWorkerForm
    {
        void Update(int Percentage, MessageID Id, string Text);

        MessageResult ShowMessage(MessageType Type, MessageID Id, string Text);

        void ShowForm();

        void HideForm();
    }
}
