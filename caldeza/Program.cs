/*
 * Logs in with a token, prints the first project's name and the first job name of that project,
 * then makes that job active with console callbacks and waits for it to be queued.
 */
using System;

namespace caldeza {
    class Program {
        static void Main(string[] args) {
            belveRix.belveRix e = new belveRix.belveRix();

            bool res = e.Login("YOUR_ACCESS_TOKEN");
            // A failed login, or an account without projects, has no first project to show.
            if (!res || e.GetProjects().Count == 0)
            {
                Console.WriteLine(res);
                return;
            }

            Console.WriteLine(e.GetProjects()[0].name);

            Console.WriteLine(e.GetJobs(e.GetProjects()[0])[0].name);

            // The first callback writes each value it receives to the console, and the second
            // discards its argument.
            e.SetActiveJob(e.GetJobs(e.GetProjects()[0])[0], (v) => { Console.WriteLine(v); }, (k) => { });
            // Wait blocks Main until the task finishes, so the program cannot exit before queuing
            // completes.
            e.QueueActiveJob().Wait();

            Console.WriteLine(res);
        }
    }
}
