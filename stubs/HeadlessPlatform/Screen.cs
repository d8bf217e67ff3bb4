// Stand-in of the phone platform: what a screen would show, and the answers a user gives.
using Microsoft.Maui.Controls.Internals;

namespace HeadlessPlatform
{
    /// <summary>
    /// Everything shown or asked of the phone, printed and kept in order.
    /// </summary>
    public static class Screen
    {
        static readonly List<string> log = new List<string>();

        public static void Show(string line)
        {
            lock (log)
                log.Add(line);
            Console.WriteLine(line);
        }

        public static string[] Log
        {
            get
            {
                lock (log)
                    return log.ToArray();
            }
        }

        public static void Clear()
        {
            lock (log)
                log.Clear();
        }
    }

    /// <summary>
    /// The answers the user gives to alerts, action sheets and prompts, in order. When none is
    /// queued: an alert is accepted, an action sheet takes its first button, a prompt keeps its
    /// initial value.
    /// </summary>
    public static class Answers
    {
        static readonly Queue<string> queue = new Queue<string>();

        public static void Enqueue(string answer)
        {
            lock (queue)
                queue.Enqueue(answer);
        }

        public static void Clear()
        {
            lock (queue)
                queue.Clear();
        }

        static bool TryNext(out string answer)
        {
            lock (queue)
                return queue.TryDequeue(out answer);
        }

        internal static Task<bool> Alert(Page page, AlertArguments a)
        {
            bool accept = TryNext(out var answer) ? answer == a.Accept : a.Accept != null;
            Screen.Show($"alert: {a.Title} | {a.Message} [{a.Accept}/{a.Cancel}] -> {(accept ? a.Accept : a.Cancel)}");
            return Task.FromResult(accept);
        }

        internal static Task<string> ActionSheet(Page page, ActionSheetArguments a)
        {
            var buttons = a.Buttons?.ToList() ?? new List<string>();
            if (!TryNext(out var answer))
                answer = buttons.FirstOrDefault() ?? a.Destruction ?? a.Cancel;
            Screen.Show($"action sheet: {a.Title} [{string.Join("/", buttons.Prepend(a.Destruction).Append(a.Cancel).Where(b => b != null))}] -> {answer}");
            return Task.FromResult(answer);
        }

        internal static Task<string> Prompt(Page page, PromptArguments a)
        {
            if (!TryNext(out var answer))
                answer = a.InitialValue;
            Screen.Show($"prompt: {a.Title} | {a.Message} [{a.InitialValue}] -> {answer}");
            return Task.FromResult(answer);
        }
    }
}
