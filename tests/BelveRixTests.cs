/*
 * Drives the belveRix client against a running service. The tests cover login, listing
 * applications, projects and jobs, uploading input files, queueing, cancelling and reading
 * results, with job events arriving through the stdout and finished callbacks. WaitFor and Settle
 * pump window messages while polling, and AddInTests uses them and Token through a static import.
 * Test parallelization is off for the assembly, because the tests share one service, the process
 * environment and the open forms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using belveRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// belveRix against the service stand-in that tests/run.sh starts (MELNOVEX_URL, PUSHER_URL).
    /// </summary>
    public class BelveRixTests
    {
        /// <summary>
        /// The service accepts this token, as LoginChecksToken shows, and refuses "wrong token".
        /// </summary>
        public const string Token = "YOUR_ACCESS_TOKEN";

        /// <summary>Pumps the window messages until the condition holds; one that throws does not yet.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // Checks about every 50 ms and fails with "timed out" after 30 seconds. DoEvents lets
            // Windows Forms timers and posted UI work run in between.
            Stopwatch watch = Stopwatch.StartNew();
            while (!Holds(condition))
            {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "timed out");
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        static bool Holds(Func<bool> condition)
        {
            // Lets a condition touch something that does not exist yet, such as
            // Open<ConsoleOutput>() before the console opens, and be tried again.
            try { return condition(); }
            catch (Exception) { return false; }
        }

        /// <summary>Gives a channel subscription begun just now time to complete.</summary>
        public static void Settle()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // One second measured through WaitFor rather than a plain sleep, so window messages
            // keep flowing during it.
            WaitFor(() => watch.ElapsedMilliseconds > 1000);
        }

        static belveRix.belveRix LoggedIn()
        {
            belveRix.belveRix service = new belveRix.belveRix();
            // The login error text becomes the failure message.
            Assert.True(service.Login(Token), service.login_err_str);
            return service;
        }

        /// <summary>Makes the job active and waits until its channel is subscribed.</summary>
        static void Activate(belveRix.belveRix service, Job job, Action<string> stdout, Action<bool> finished)
        {
            service.SetActiveJob(job, stdout, finished);
            Settle();
        }

        [Fact]
        public void LoginWithoutServiceFails()
        {
            string url = Environment.GetEnvironmentVariable("MELNOVEX_URL");
            Environment.SetEnvironmentVariable("MELNOVEX_URL", "http://127.0.0.1:1/");
            belveRix.belveRix service = new belveRix.belveRix();
            // The URL is restored right after construction and Login still fails, so the client
            // takes the address when it is built. Restoring it before the asserts keeps later
            // tests on the real service even if one of them fails.
            Environment.SetEnvironmentVariable("MELNOVEX_URL", url);

            Assert.False(service.Login(Token));
            Assert.False(service.LoginSuccess());
            Assert.False(string.IsNullOrEmpty(service.login_err_str));
        }

        [Fact]
        public void LoginChecksToken()
        {
            belveRix.belveRix wrong = new belveRix.belveRix();
            Assert.False(wrong.Login("wrong token"));
            Assert.NotNull(wrong.login_err_str);
            // A failed login leaves the project list empty rather than throwing.
            Assert.Empty(wrong.GetProjects());

            belveRix.belveRix service = LoggedIn();
            Assert.True(service.LoginSuccess());
            Assert.Equal(2, service.GetApplications().Count);
        }

        [Fact]
        public void ProjectsAreGroupedByApplication()
        {
            belveRix.belveRix service = LoggedIn();
            Application scheduling = service.GetApplicationByIdentifier(new ApplicationIdentifier("rcpsp"));

            Assert.Equal("Resource Constrained Scheduling", scheduling.display_name);
            Assert.Equal("Scheduling project", service.GetProjects(scheduling).Single().name);
            Assert.Equal("Scheduling project", service.GetProjects(new ApplicationIdentifier("rcpsp")).Single().name);
            // An unknown identifier yields an empty project list and a null application, not an
            // exception.
            Assert.Empty(service.GetProjects(new ApplicationIdentifier("unknown")));
            Assert.Null(service.GetApplicationByIdentifier(new ApplicationIdentifier("unknown")));
            Assert.True(service.GetProjects().Count >= 2);
        }

        [Fact]
        public void JobsAndTheirInputFilesLoad()
        {
            belveRix.belveRix service = LoggedIn();
            Project project = service.GetProjects().First(p => p.name == "Demo project");
            Job job = service.GetJobs(project).First();

            Assert.Equal("First job", job.name);
            // Repeated GetJobs calls hand back the same Job objects.
            Assert.Same(job, service.GetJobs(project).First());
            service.SetActiveJob(job, s => { }, f => { });
            Assert.Contains("Design", service.GetActiveJobInputFile("tasks.json"));
            // A missing input file reads as an empty string.
            Assert.Equal("", service.GetActiveJobInputFile("missing.json"));
        }

        [Fact]
        public void ChunkedUploadRunsAndEchoes()
        {
            belveRix.belveRix service = LoggedIn();
            Project project = service.GetProjects(new ApplicationIdentifier("echo")).First();
            service.GetJobs(project);
            Job job = service.CreateJob("Chunked", project);
            StringBuilder stdout = new StringBuilder();
            bool finished = false;
            Activate(service, job, s => { lock (stdout) stdout.Append(s); }, f => finished = f);

            // Each row is about 74 bytes (up to five digits plus 50 x's), so 20000 rows make
            // roughly 1.5 MB, which is above the 1024 × 1024 = 1048576 checked next.
            string rows = string.Join(",", Enumerable.Range(0, 20000).Select(i => "{\"n\": " + i + ", \"text\": \"" + new string('x', 50) + "\"}"));
            byte[] data = Encoding.UTF8.GetBytes("{\"Big\": [" + rows + "]}");
            Assert.True(data.Length > 1024 * 1024);
            service.UploadActiveJobInputFile("big.json", data, 2u);
            // Every character is ASCII, so the string length read back equals the uploaded byte
            // count.
            Assert.Equal(data.Length, service.GetActiveJobInputFile("big.json").Length);

            service.QueueActiveJob().Wait();
            WaitFor(() => finished);
            Assert.True(service.JobFinished);
            Assert.Contains("Big: 20000 rows", stdout.ToString());
            Assert.Contains("Big: 20000 rows", service.GetActiveJobConsoleOutput());
            Assert.True(service.IsActiveJobCompleted());
            // Results come back as compact JSON, hence no space after the colon.
            Assert.Contains("\"n\":19999", service.GetActiveJobResults());
        }

        [Fact]
        public void SwitchingJobsStopsTheEarlierJobsEvents()
        {
            belveRix.belveRix service = LoggedIn();
            Project project = service.GetProjects().First();
            service.GetJobs(project);
            Job earlier = service.CreateJob("Earlier", project);
            service.UploadJobInputFile(project, earlier, "earlier.json", Encoding.UTF8.GetBytes("{\"A\": [1]}"), 2u);
            StringBuilder stale = new StringBuilder();
            // Earlier is made active and then replaced by Later on the same client.
            Activate(service, earlier, s => stale.Append(s), f => stale.Append("finished"));
            Activate(service, service.CreateJob("Later", project), s => { }, f => { });

            // A second client runs the earlier job; the first client must receive none of its
            // output or its finish.
            belveRix.belveRix other = LoggedIn();
            bool finished = false;
            Activate(other, other.GetJobs(other.GetProjects().First()).Single(j => j.id == earlier.id), s => { }, f => finished = f);
            other.QueueActiveJob().Wait();
            WaitFor(() => finished);
            // Settling after the finish gives late events time to reach the first client before
            // the checks.
            Settle();
            Assert.Equal("", stale.ToString());
            Assert.Equal("", service.GetActiveJobConsoleOutput());
        }

        [Fact]
        public void CancelledJobHasNoResults()
        {
            belveRix.belveRix service = LoggedIn();
            Project project = service.GetProjects().First();
            service.GetJobs(project);
            Job job = service.CreateJob("Cancelled", project);
            service.UploadJobInputFile(project, job, "cancel.json", Encoding.UTF8.GetBytes("{\"A\": [1], \"B\": [2], \"C\": [3]}"), 2u);
            service.SetActiveJob(job, s => { }, f => { });

            service.QueueActiveJob().Wait();
            // The job is cancelled straight after queueing, and the sleep gives the service time
            // to act on the cancel before the checks.
            service.CancelActiveJob().Wait();
            Thread.Sleep(1500);
            Assert.False(service.IsActiveJobCompleted());
            // A job without output reports this fixed error in place of results.
            Assert.Equal("{\"excel\": {\"error\": [[\"No output file.\"]]}}", service.GetActiveJobResults());
        }

        [Fact]
        public void ProjectsAndJobsAreCreatedAndDeleted()
        {
            belveRix.belveRix service = LoggedIn();
            Project project = service.CreateProject("Created", "by a test", new ApplicationIdentifier("echo"));
            // An unknown application gives null instead of a project.
            Assert.Null(service.CreateProject("None", "no such application", new ApplicationIdentifier("unknown")));

            Job job = service.CreateJob("New job", project);
            Assert.Same(job, service.GetJobs(project).Single());
            Assert.Contains(service.GetProjects(), p => p.name == "Created");

            // A project loaded at login takes a new job before its jobs were asked for.
            belveRix.belveRix other = LoggedIn();
            Project loaded = other.GetProjects().Single(p => p.name == "Created");
            Job added = other.CreateJob("Added job", loaded);
            Assert.Equal(new[] { "New job", "Added job" }, other.GetJobs(loaded).Select(j => j.name));

            service.DeleteProject(project);
            Assert.DoesNotContain(project, service.GetProjects());
            Assert.DoesNotContain(project, service.GetProjects(new ApplicationIdentifier("echo")));
            Assert.DoesNotContain(LoggedIn().GetProjects(), p => p.name == "Created");
            // After deletion, SetActiveJob returns a faulted task, read here through Exception
            // without waiting.
            Assert.IsType<InvalidOperationException>(service.SetActiveJob(job, s => { }, f => { }).Exception.InnerException);

            // The other client's job is gone from the service: queueing fails and it stays active.
            other.SetActiveJob(added, s => { }, f => { }).Wait();
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => other.QueueActiveJob().Wait()).InnerException);
            Assert.False(other.IsActiveJobCompleted());
            Assert.Equal("", other.GetActiveJobConsoleOutput());
        }

        [Fact]
        public void CaldezaRunsTheFirstJob()
        {
            // Runs caldeza.exe under mono from the test output folder and captures its standard
            // output.
            ProcessStartInfo start = new ProcessStartInfo("mono", "caldeza.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (Process caldeza = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child process while the test waits on it.
                string output = caldeza.StandardOutput.ReadToEnd();
                Assert.True(caldeza.WaitForExit(60000));
                // Blank lines are dropped, so the project and job names are the first two lines
                // and True is the last.
                string[] lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                Assert.Equal("Demo project", lines[0]);
                Assert.Equal("First job", lines[1]);
                Assert.Equal("True", lines.Last());
            }
        }
    }
}
