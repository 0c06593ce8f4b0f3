using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace PlayerPinColors.Host
{
    /// <summary>
    /// Runs the game's frame loop at about 30 frames a second and takes one line of standard
    /// input between frames. End of input quits once the pending frames have run.
    /// </summary>
    public static class Program
    {
        private const int FrameMilliseconds = 33;

        public static int Main(string[] args)
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = System.Console.In.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            Host.Start(args);
            bool started = !Host.Quitting;
            Stopwatch clock = Stopwatch.StartNew();
            while (!Host.Quitting)
            {
                long frameStart = clock.ElapsedMilliseconds;
                Host.Frame();
                if (Host.Waiting == 0)
                {
                    if (lines.TryTake(out string line))
                        Host.Handle(line);
                    else if (lines.IsCompleted)
                        break;
                }
                int rest = FrameMilliseconds - (int)(clock.ElapsedMilliseconds - frameStart);
                if (rest > 0)
                    Thread.Sleep(rest);
            }
            Host.Stop();
            return started ? 0 : 1;
        }
    }
}
