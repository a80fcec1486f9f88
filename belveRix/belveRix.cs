/*
 * Wraps a job-service REST API and a Pusher presence channel behind one stateful client object.
 * The constructor only prepares the HttpClient. Login sets the bearer token and loads applications
 * and projects into local lists and dictionaries. GetJobs loads a project's jobs, files and input
 * assignments on first use, and CreateProject or CreateJob add to the same caches. SetActiveJob
 * chooses the job that the queue, upload, result and completion calls act on, and subscribes to
 * that job's channel so streamed output and the finish event reach the caller's callbacks. Most
 * public methods block on the async request helpers with .Result.
 */
using Newtonsoft.Json;
using PusherClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WebSocket4Net;

namespace belveRix
{
    /// <summary>
    /// Instances hold per-login caches and one selected job, so each instance serves a single user
    /// session until Logout disposes its HttpClient.
    /// </summary>
    public class belveRix
    {
        #region belveRix: password_grant
        /// <summary>
        /// Every request goes through this one client, so the Authorization header set in Login
        /// applies to all later calls.
        /// </summary>
        HttpClient client;
        string token;
        bool login_success;

        /// <summary>
        /// Holds the full exception text from the last failed Login. A later successful Login
        /// leaves it unchanged.
        /// </summary>
        public string login_err_str;
        #endregion

        /// <summary>
        /// The channel for the currently selected job. SetActiveJob replaces it, and Logout
        /// unsubscribes it.
        /// </summary>
        private PresenceChannel _presence_channel;
        /// <summary>
        /// SetActiveJob creates a new connection each time, after disconnecting the previous one.
        /// </summary>
        private PusherClient.Pusher _pusher;

        #region belveRix: Helpers
        /// <summary>
        /// Deserialized from api/applications and wrapped in an Application by LoadUserData.
        /// </summary>
        public class InternalApplication
        {
            public uint id { get; set; }
            public string executable_name { get; set; }
            public string executable_flags { get; set; }
            public string display_name { get; set; }
            public DateTime created_at { get; set; }
            public DateTime updated_at { get; set; }

        }
        /// <summary>
        /// It has no Equals override, so inputfilemap finds a project only through the same object
        /// stored in project_map.
        /// </summary>
        public class InternalProject
        {
            public uint id { get; set; }
            public uint application_id { get; set; }
            public string name { get; set; }
            public string description { get; set; }

            public List<InternalJob> jobs { get; set; }
        }
        /// <summary>
        /// The status field is set to 1 by QueueActiveJob, and IsActiveJobCompleted compares it
        /// with 4.
        /// </summary>
        public class InternalJob
        {
            public uint id { get; set; }
            public DateTime created_at { get; set; }
            public string name { get; set; }
            public uint project_id { get; set; }
            public uint priority { get; set; }
            public uint status { get; set; }
            public uint user_id { get; set; }
            /// <summary>
            /// Filled from the server and extended by each client-stdout event while this job is
            /// selected.
            /// </summary>
            public string output { get; set; }
            /// <summary>
            /// Set locally by LoadJobsAndProjectFiles and CreateJob, so that SetActiveJob can find
            /// the job's project.
            /// </summary>
            public InternalProject project { get; set; }
        }
        /// <summary>
        /// ProjectFile.id is matched against AssignedInputFile.file_id when input assignments are
        /// loaded.
        /// </summary>
        public class ProjectFile
        {
            public string filename { get; set; }
            public uint id { get; set; }
            public uint project_id { get; set; }
            public string filepath { get; set; }
            public DateTime created_at { get; set; }
        }
        /// <summary>
        /// Parsed from each chunk upload reply. Only newfiles drives argument assignment
        /// afterwards.
        /// </summary>
        public class UploadedFiles { 
            public List<ProjectFile> newfiles { get; set; }
            public List<ProjectFile> oldfiles { get; set; }
        }
        public class AssignedInputFiles
        {
            public AssignedInputFile old { get; set; }
            /// <summary>
            /// The JSON key "new" is a C# keyword, so it is mapped onto a property with a different
            /// name.
            /// </summary>
            [JsonProperty("new")]
            public AssignedInputFile newfile { get; set; }
            public AssignedInputFile updated { get; set; }
        }
        /// <summary>
        /// It has reference equality, so every object parsed from a reply is a distinct key in
        /// inputfilemap.
        /// </summary>
        public class AssignedInputFile
        {
            public uint id { get; set; }
            public uint argument_id { get; set; }
            public uint job_id { get; set; }
            public uint type_id { get; set; }
            public uint file_id { get; set; }
            public DateTime created_at { get; set; }
        }
        public class OutputFile
        {
            public uint id { get; set; }
            public uint project_id { get; set; }
            public uint job_id { get; set; }
            public string filename { get; set; }
            public string filepath { get; set; }
            public DateTime created_at { get; set; }

        }
        #endregion

        #region JobQueuing
        /// <summary>
        /// Sent as the body of the queue request. Its public field serializes as updatedstatus with
        /// the value 1.
        /// </summary>
        public class QueuedJob
        {
            public uint updatedstatus = 1;
        }

        /// <summary>
        /// Login and QueueActiveJob reset this to false. The client-finished event sets it to true
        /// on the Pusher event thread.
        /// </summary>
        public bool JobFinished { get; private set; }
        private InternalProject selected_project;
        private InternalJob selected_job;

        private List<Project> projects;
        private List<Application> applications;
        private List<Job> jobs;
        /// <summary>
        /// Filled by LoadUserData with one list per application, and extended by CreateProject.
        /// </summary>
        private Dictionary<Application, List<Project>> projects_per_application;
        private Dictionary<Project, InternalProject> project_map;
        /// <summary>
        /// A project is present once its jobs have been loaded or it was created here, and GetJobs
        /// uses that presence to skip loading.
        /// </summary>
        private Dictionary<Project, List<Job>> jobs_per_project;
        private Dictionary<Project, List<ProjectFile>> projectfiles;
        
        private Dictionary<Job, InternalJob> job_map;
        private Dictionary<Job, List<AssignedInputFile>> job_inputfiles;

        /// <summary>
        /// For each project, maps an assigned input to its project file. It is filled by
        /// LoadJobsAndProjectFiles and AssignFileToInputArgument, and GetActiveJobInputFile
        /// searches it by filename.
        /// </summary>
        private Dictionary<InternalProject, Dictionary<AssignedInputFile, ProjectFile>> inputfilemap;

        /// <summary>
        /// The output file list from the most recent GetActiveJobResults call.
        /// </summary>
        List<OutputFile> selected_job_outputfiles;

        /// <summary>
        /// No request is sent here. Login does the first network work.
        /// </summary>
        public belveRix()
        {
            client = new HttpClient();
            // The base address must end with '/' so that relative paths such as api/projects are
            // appended to it rather than replacing its last segment.
            client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("MELNOVEX_URL") ?? "https://service.melnovex.example/");

            client.DefaultRequestHeaders.Accept.Clear();
            // Every reply is requested as JSON, which the ReadAsAsync calls below parse.
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            inputfilemap = new Dictionary<InternalProject, Dictionary<AssignedInputFile, ProjectFile>>();
            
            projects = new List<Project>();
            applications = new List<Application>();
            jobs_per_project = new Dictionary<Project, List<Job>>();
            project_map = new Dictionary<Project, InternalProject>();
            job_map = new Dictionary<Job, InternalJob>();
            projects_per_application = new Dictionary<Application, List<Project>>();
            projectfiles = new Dictionary<Project, List<ProjectFile>>();
            job_inputfiles = new Dictionary<Job, List<AssignedInputFile>>();
        }
        
        #region Login/Logout
        #region Pusher Logging
        /// <summary>
        /// The Pusher error and state handlers append to this text, and GetLog returns it. It is
        /// never trimmed.
        /// </summary>
        private string log = "";
        #endregion
        public bool LoginSuccess()
        {
            return login_success;
        }
        /// <summary>
        /// Disposes the HttpClient, so this instance cannot make requests after logout. A new
        /// belveRix is needed to log in again.
        /// </summary>
        public void Logout()
        {
            if (_presence_channel != null)
            {
                _presence_channel.Unsubscribe();
            }
            if (client != null)
            {
                client.Dispose();
            }
            if (_pusher != null)
            {
                _pusher.UnbindAll();
                // Logout blocks until the socket disconnect completes.
                _pusher.DisconnectAsync().Wait();
            }
        }

        /// <summary>
        /// A failed request makes the helper return null, and the foreach in LoadUserData then
        /// throws NullReferenceException. That exception is caught here, so an invalid token gives
        /// false with the exception text in login_err_str.
        /// </summary>
        public bool Login(string token)
        {
            JobFinished = false;
            this.token = token;
            // The header must be set before LoadUserData sends its requests. It stays on the
            // client for every later call, and InitPusher reuses the token.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.token);
            try
            {
                LoadUserData();
                login_success = true;
            }
            catch (Exception e)
            {
                login_success = false;
                login_err_str = e.ToString();
            }
            return login_success;
        }

        #endregion

        #region Public Usage

        #region Get
        /// <summary>
        /// Returns a read-only wrapper over the live list, so projects created or deleted later
        /// show through it.
        /// </summary>
        public IList<Project> GetProjects()
        {
            return projects.AsReadOnly();
        }
        public IList<Application> GetApplications()
        {
            return applications.AsReadOnly();
        }
        /// <summary>
        /// Compares each executable_name with app_id.ToString() and returns the first match, or
        /// null when there is none.
        /// </summary>
        public Application GetApplicationByIdentifier(ApplicationIdentifier app_id)
        {
            foreach (Application app in applications)
            {
                if (app.executable_name == app_id.ToString())
                {
                    return app;
                }
            }
            return null;
        }
        /// <summary>
        /// The application must be one returned by GetApplications. Any other key throws
        /// KeyNotFoundException from the dictionary.
        /// </summary>
        public IList<Project> GetProjects(Application application)
        {
            return projects_per_application[application].AsReadOnly();
        }
        public IList<Project> GetProjects(ApplicationIdentifier app_id)
        {
            foreach (Application app in applications)
            {
                if (app.executable_name == app_id.ToString())
                {
                    return projects_per_application[app].AsReadOnly();
                }
            }
            // An identifier with no matching application gives an empty list, not null.
            return new List<Project>().AsReadOnly();
        }
        public IList<Job> GetJobs(Project project)
        {
            // Jobs are loaded only once per project. Later calls return the cached list, which
            // CreateJob and DeleteProject keep up to date.
            if (!jobs_per_project.ContainsKey(project))
            {
                LoadJobsAndProjectFiles(project);
            }
            if (!jobs_per_project.ContainsKey(project))
            {
                throw new InvalidOperationException("Invalid project");
            }
            return jobs_per_project[project].AsReadOnly();
        }
        #endregion

        #region Set
        /// <summary>
        /// Exceptions, such as an unknown job or a failed subscription, end up in the returned
        /// task. The job must come from GetJobs or CreateJob, because job_map is keyed by those
        /// Job instances.
        /// </summary>
        public async Task SetActiveJob(Job job, Action<string> callback_stdout, Action<bool> callback_finished)
        {
            if (!job_map.ContainsKey(job))
            {
                throw new InvalidOperationException("Invalid job");
            }
            // job_map holds the same InternalJob object that the Job was built from, so later
            // changes to selected_job reach that entry until it is replaced by a server copy.
            selected_job = job_map[job];
            selected_project = selected_job.project;

            // A new Pusher connection is made on every call, and the previous one is closed. It
            // authorizes with the bearer token, which must be set by Login beforehand.
            await InitPusher().ConfigureAwait(false);

            // A channel that is still subscribed is unsubscribed here, so the previous job's events
            // no longer reach this job. Logout unsubscribes whatever channel is current at that
            // time.
            if (_presence_channel != null)
            {
                if (_presence_channel.IsSubscribed)
                {
                    _presence_channel.Unsubscribe();
                }
            }

            // Blocks inside the async method until the subscription finishes. For job id 42 the
            // channel name is presence-jobs.42.
            _presence_channel = (PresenceChannel)_pusher.SubscribeAsync("presence-jobs." + selected_job.id).Result;
            // The handler does nothing, and it is attached only after SubscribeAsync has already
            // completed.
            _presence_channel.Subscribed += PresenceChannel_Subscribed;

            // The event payload carries a nested data value holding JSON with a stdout field. The
            // text is appended to whatever selected_job holds when the event arrives, then passed
            // to the caller.
            _presence_channel.Bind("client-stdout", (dynamic data) =>
            {
                Output output = JsonConvert.DeserializeObject<Output>(data.data.ToString());
                selected_job.output += output.stdout;
                callback_stdout(output.stdout);
            });

            // The finish event carries no data that is read here. It sets the flag and always
            // reports true.
            _presence_channel.Bind("client-finished", (dynamic data) =>
            {
                JobFinished = true;
                callback_finished(JobFinished);
            });
        }

        public class Output
        {
            public string stdout { get; set; }
        }
        #endregion

        private void PresenceChannel_Subscribed(object sender)
        {
        }

        /// <summary>
        /// SetActiveJob must be called first. Otherwise selected_job is null and the first
        /// assignment throws NullReferenceException.
        /// </summary>
        public async Task QueueActiveJob()
        {
            JobFinished = false;
            selected_job.output = "";
            selected_job.status = 1;
            // The job is marked as waiting and its output is cleared locally before the request is
            // sent. If the request fails, QueueJobAsync returns null, the job stays active and this
            // throws.
            InternalJob job = await QueueJobAsync(selected_job).ConfigureAwait(false);
            if (job == null)
            {
                throw new InvalidOperationException("Job not queued");
            }
            // The server's reply replaces the selected job, but job_map still holds the earlier
            // object for the same Job.
            selected_job = job;
        }

        /// <summary>
        /// The reply, or null on failure, is discarded, so a failed cancel is silent and
        /// selected_job is unchanged.
        /// </summary>
        public async Task CancelActiveJob()
        {
            await CancelJobAsync(selected_job).ConfigureAwait(false);
        }



        /// <summary>
        /// Blocks on the assignment request. The project needs an inputfilemap entry, from GetJobs
        /// or CreateProject. A failed request returns null, and Add then throws
        /// ArgumentNullException for the null key.
        /// </summary>
        private void AssignFileToInputArgument(InternalProject project, InternalJob job, ProjectFile file, uint argument)
        {
            AssignedInputFile inputfile = PostUpdatedInputFileAsync(project, job, file, argument).Result;
            inputfilemap[project].Add(inputfile, file);
        }

        /// <summary>
        /// Reads the whole file into memory before uploading it.
        /// </summary>
        public void UploadActiveJobInputFile(string filename, string path, uint argument)
        {
            byte[] file_data = ReadFile(path);
            UploadActiveJobInputFile(filename, file_data, argument);
        }
        public void UploadActiveJobInputFile(string filename, byte[] data, uint arg)
        {
            ValidateProjectAndJob();

            // A 2,500,000-byte file is sent as three chunks of 1,048,576, 1,048,576 and 402,848
            // bytes.
            int chunksize = 1024*1024; //1Mb

            UploadedFiles files = UploadLargeFile(selected_project, filename, data, chunksize);

            
            // Each new file gets the next argument number. Two new files with arg 3 are assigned
            // to arguments 3 and 4.
            uint idx = 0;
            foreach (ProjectFile file in files.newfiles)
            {
                AssignFileToInputArgument(selected_project, selected_job, file, arg + idx);
                idx++;
            }

        }
        public void UploadJobInputFile(Project project, Job job, string filename, string path, uint argument)
        {
            byte[] file_data = ReadFile(path);
            UploadJobInputFile(project, job, filename, file_data, argument);
        }
        /// <summary>
        /// Unlike the active-job variant, no selection check is made. The project and job must be
        /// in project_map and job_map, or the indexers throw KeyNotFoundException.
        /// </summary>
        public void UploadJobInputFile(Project project, Job job, string filename, byte[] file_data, uint argument)
        {
            int chunksize = 1024 * 1024; //1Mb
            UploadedFiles files = UploadLargeFile(project_map[project], filename, file_data, chunksize);

            uint idx = 0;
            foreach (ProjectFile file in files.newfiles)
            {
                AssignFileToInputArgument(project_map[project], job_map[job], file, argument + idx);
                idx++;
            }
        }
        #endregion

        /// <summary>
        /// Sends the chunks one after another with blocking calls. A single chunk carries both
        /// flags as true. Three chunks carry (first), (neither) and (last). Empty data produces no
        /// chunks, no request and two empty lists.
        /// </summary>
        private UploadedFiles UploadLargeFile(InternalProject project, string filename, byte[] data, int chunksize)
        {
            UploadedFiles result = new UploadedFiles();
            result.newfiles = new List<ProjectFile>();
            result.oldfiles = new List<ProjectFile>();

            List<byte[]> chunks = splitData(data, chunksize);
            
            for (int i = 0; i < chunks.Count; i++)
            {
                bool is_first = false;
                bool is_last = false;
                if(i == 0) { is_first = true; }
                if(i == chunks.Count-1) { is_last= true; }
                UploadedFiles chunk = UploadFileChunksAsync(project, chunks[i], filename, is_first, is_last).Result;
                // A reply with no new files leaves the collected lists unchanged. oldfiles is
                // replaced only when newfiles is non-empty, so the result comes from the last such
                // reply.
                if(chunk.newfiles.Count > 0)
                {
                    result.newfiles = chunk.newfiles;
                }
                if(chunk.newfiles.Count > 0)
                {
                    result.oldfiles = chunk.oldfiles;
                }
            }
            return result;
        }

        /// <summary>
        /// The chunk count is the ceiling of length divided by chunksize, and only the last chunk
        /// can be shorter. Chunk i is copied from offset i * chunksize. A non-positive chunksize or
        /// empty data gives an empty list.
        /// </summary>
        private List<byte[]> splitData(byte[] data, int chunksize)
        {
            List<byte[]> result = new List<byte[]>();

            if(chunksize <= 0)
            {
                return result;
            }
            int remaining_data_length = data.Length;
            int amount = (int)Math.Ceiling((double)data.Length/(double)chunksize);

            for (int i = 0; i < amount; i++)
            {
                int current_chunksize = chunksize;
                if(remaining_data_length < chunksize)
                {
                    current_chunksize = remaining_data_length;
                }
                remaining_data_length -= current_chunksize;

                byte[] chunk = new byte[current_chunksize];
                Buffer.BlockCopy(data, i * chunksize, chunk, 0, chunk.Length);
                result.Add(chunk);
            }
            return result;
        }

        /// <summary>
        /// Used before uploads to the active job, so they fail with a clear message instead of a
        /// null dereference.
        /// </summary>
        private void ValidateProjectAndJob()
        {
            if (selected_project == null)
            {
                throw new InvalidOperationException("No active project");
            }
            if (selected_job == null)
            {
                throw new InvalidOperationException("No active job");
            }
        }


        #region Create
        /// <summary>
        /// Returns null when no application matches the identifier. That case sends no request.
        /// </summary>
        public Project CreateProject(String name, String description, ApplicationIdentifier app_id)
        {
            Application app = GetApplication(app_id);
            if(app != null)
            {
                return CreateProject(name, description, app);
            }
            return null;
        }

        /// <summary>
        /// The application must be a key of projects_per_application, which holds only those loaded
        /// at Login.
        /// </summary>
        public Project CreateProject(String name, String description, Application application)
        {
            if (!projects_per_application.ContainsKey(application))
            {
                throw new InvalidOperationException("Invalid application");
            }
            // A failed create returns null, as an unknown application does above.
            InternalProject iproject = PostCreateProjectAsync(name, description, application.id).Result;
            if (iproject == null)
            {
                return null;
            }
            Project project = new Project(iproject);
            projects.Add(project);
            project_map[project] = iproject;
            projects_per_application[application].Add(project);
            // Registering an empty job list marks the new project as loaded, so GetJobs sends no
            // request for it. The inputfilemap entry lets uploads be assigned right away.
            jobs_per_project[project] = new List<Job>();
            inputfilemap[iproject] = new Dictionary<AssignedInputFile, ProjectFile>();
            return project;
        }
        #endregion

        #region Delete
        /// <summary>
        /// The project must come from GetProjects or CreateProject. The server reply must parse as
        /// JSON true before the local lists are changed. An error status or false leaves them as
        /// they were.
        /// </summary>
        public void DeleteProject(Project project)
        {
            if (!project_map.ContainsKey(project))
            {
                throw new InvalidOperationException("Invalid project");
            }
            InternalProject iproject = project_map[project];
            // Blocks on the delete. Local state is only cleared when the server answers true.
            if (DeleteProject(iproject).Result)
            {
                projects.Remove(project);
                project_map.Remove(project);
                // A project is removed from every application bucket, since LoadUserData can place
                // it in more than one.
                foreach (List<Project> application_projects in projects_per_application.Values)
                {
                    application_projects.Remove(project);
                }
                if (jobs_per_project.ContainsKey(project))
                {
                    // Jobs of the deleted project are dropped from job_map, so SetActiveJob
                    // rejects them afterwards.
                    foreach (Job job in jobs_per_project[project])
                    {
                        job_map.Remove(job);
                    }
                }
                jobs_per_project.Remove(project);
                project = null;
            }
        }
        #endregion

        #region Create
        public Job CreateJob(String name, Project project)
        {
            if (!project_map.ContainsKey(project))
            {
                throw new InvalidOperationException("Invalid project");
            }
            // The project's jobs are loaded first, if they are not yet, so the new job is added to
            // that list once.
            GetJobs(project);
            // HARD CODED PRIORITY
            InternalJob ijob = PostCreateJobAsync(name, 100, project.id).Result;
            if (ijob == null)
            {
                return null;
            }
            // The project reference lets SetActiveJob set selected_project from the job alone.
            ijob.project = project_map[project];
            Job job = new Job(ijob);
            jobs_per_project[project].Add(job);
            job_map[job] = ijob;
            return job;
        }
        #endregion

        #region Others
        /// <summary>
        /// Returns the server's output plus any text streamed since then, which QueueActiveJob
        /// clears.
        /// </summary>
        public string GetActiveJobConsoleOutput()
        {
            if (selected_job == null)
            {
                throw new InvalidOperationException("No active job");
            }
            return selected_job.output;
        }
        public string GetLog()
        {
            return log;
        }
        /// <summary>
        /// Blocks on two requests: the output list, then the download. If several files are named
        /// results, the last one in the list is used. A failed download returns null, while having
        /// no such file returns the fixed JSON error text.
        /// </summary>
        public string GetActiveJobResults()
        {
            if (selected_job == null)
            {
                throw new InvalidOperationException("No active job");
            }

            OutputFile output = null;

            selected_job_outputfiles = GetOutputFilenamesAsync(selected_project, selected_job).Result;
            if (selected_job_outputfiles != null)
            {
                foreach (OutputFile file in selected_job_outputfiles)
                {
                    if (file.filename == "results")
                    {
                        output = file;
                    }
                }
            }
            if (output != null)
            {
                return GetOutputFileAsync(selected_project, output).Result;
            }
            else
            {
                return "{\"excel\": {\"error\": [[\"No output file.\"]]}}";
            }
        }
        /// <summary>
        /// Searches the assignments of the whole selected project, not only the active job. The
        /// last entry with a matching filename wins. It returns an empty string when there is no
        /// match, and null when the download fails.
        /// </summary>
        public string GetActiveJobInputFile(string file_name)
        {
            if (selected_job == null)
            {
                throw new InvalidOperationException("No active job");
            }

            ProjectFile input = null;

            // The selected project must have an inputfilemap entry, or the indexer throws
            // KeyNotFoundException.
            foreach (KeyValuePair<AssignedInputFile, ProjectFile> pair in inputfilemap[selected_project])
            {
                if(pair.Value.filename == file_name)
                {
                    input = pair.Value;
                }
            }

            if (input != null)
            {
                return GetInputFileAsync(input).Result;
            }
            return "";
        }
        #endregion

        public bool IsActiveJobCompleted()
        {
            if (selected_job == null)
            {
                throw new InvalidOperationException("No active job");
            }

            List<OutputFile> files = GetOutputFilenamesAsync(selected_project, selected_job).Result;
            // Replaces the cached job with a fresh copy from the server. The fresh copy has no
            // project reference, and its output comes from the server rather than from the
            // streamed text. A failed request keeps the cached job.
            InternalJob job = GetJobAsync(selected_job).Result;
            if (job != null)
            {
                selected_job = job;
            }

            // Both requests block. Completion needs status 4 and at least one output file, so a
            // failed request gives false.
            return job != null && selected_job.status == 4 && files != null && files.Count > 0;
        }

        #endregion

        #region Private Usage

        #region Pusher Events

        /// <summary>
        /// Pusher errors are recorded only in the log text, and the caller is not notified.
        /// </summary>
        private void _pusher_Error(object sender, PusherException error)
        {
            log += $"Pusher Error: {error}\n";
        }


        private void _pusher_ConnectionStateChanged(object sender, ConnectionState state)
        {
            log += $"Connection state: {state}\n";
        }
        #endregion

        /// <summary>
        /// Called by SetActiveJob. The new authorizer posts channel authorization to
        /// broadcasting/auth under the base address, with the bearer token saved by Login.
        /// </summary>
        private async Task InitPusher()
        {
            if (_pusher != null)
            {
                await _pusher.DisconnectAsync().ConfigureAwait(false);
            }
            HttpAuthorizer hauth = new HttpAuthorizer(client.BaseAddress + "broadcasting/auth", token);
            // Encrypted asks for a TLS connection to Pusher.
            _pusher = new PusherClient.Pusher("PUSHER_APP_KEY", new PusherOptions { Authorizer = hauth, Encrypted = true });

            _pusher.ConnectionStateChanged += _pusher_ConnectionStateChanged;
            _pusher.Error += _pusher_Error;

            // SetActiveJob awaits this connection before it subscribes to the job channel.
            await _pusher.ConnectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Matches an application in the same way as GetApplicationByIdentifier. CreateProject uses
        /// it.
        /// </summary>
        private Application GetApplication(ApplicationIdentifier app_id)
        {
            foreach(Application app in applications)
            {
                if(app.executable_name == app_id.ToString())
                {
                    return app;
                }
            }
            return null;
        }

        /// <summary>
        /// Applications are loaded first, so each project can be placed in the bucket of every
        /// application whose id matches its application_id. A project with no matching application
        /// appears only in projects.
        /// </summary>
        private void LoadUserData()
        {
            List<InternalApplication> iapplications = GetApplicaitonsAsync().Result;
            foreach (InternalApplication iapp in iapplications)
            {
                Application app = new Application(iapp);
                applications.Add(app);
                projects_per_application[app] = new List<Project>();
            }
            List<InternalProject> iprojects = GetProjectsAsync().Result;
            foreach (InternalProject iproject in iprojects)
            {
                Project project = new Project(iproject);
                projects.Add(project);
                project_map[project] = iproject;
                foreach (Application app in applications)
                {
                    if (project.application_id == app.id)
                    {
                        projects_per_application[app].Add(project);
                    }
                }
            }
        }

        // Initializes jobs for a project
        private void LoadJobsAndProjectFiles(Project project)
        {
            // Sends one request for the project's files, one for its jobs, and one per job for its
            // inputs. A project with 5 jobs therefore costs 7 blocking requests.
            InternalProject internal_project = project_map[project];

            List<ProjectFile> project_files = GetProjectFilesAsync(project_map[project]).Result;
            projectfiles[project] = project_files;

            // The job list is registered before the jobs are fetched, and it marks the project as
            // loaded for GetJobs.
            jobs_per_project[project] = new List<Job>();

            List<InternalJob> ijobs = GetJobsAsync(internal_project).Result;
            // Replaces any earlier input map for this project, including entries added by uploads.
            inputfilemap[internal_project] = new Dictionary<AssignedInputFile, ProjectFile>();
            foreach (InternalJob ejob in ijobs)
            {
                ejob.project = internal_project;
                Job job = new Job(ejob);
                job_map[job] = ejob;
                jobs_per_project[project].Add(job);
                
                //Load Input Files
                List<AssignedInputFile> inputfiles = GetJobInputFilesAsync(internal_project, ejob).Result;
                job_inputfiles[job] = inputfiles;

                // Each assignment is linked to the project file whose id equals its file_id.
                // Assignments with no such file are left out of the map.
                foreach (AssignedInputFile inputfile in inputfiles)
                {
                    foreach (ProjectFile projectfile in project_files)
                    {
                        if (inputfile.file_id == projectfile.id)
                        {
                            inputfilemap[internal_project][inputfile] = projectfile;
                        }
                    }
                }
            }
        }

        private byte[] ReadFile(string filepath)
        {
            // The array is sized from the stream length and filled by one Read call.
            FileStream f = File.Open(filepath, FileMode.Open);
            byte[] data = new byte[f.Length];
            f.Read(data, 0, data.Length);
            f.Close();
            return data;
        }
        #endregion

        #region Async Requests
        /// <summary>
        /// Each GET helper below returns null on an error status. Callers either check for null or
        /// let a later dereference throw.
        /// </summary>
        private async Task<List<InternalProject>> GetProjectsAsync()
        {
            HttpResponseMessage response = await client.GetAsync("api/projects").ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<List<InternalProject>>().ConfigureAwait(false);
            }
            return null;
        }
        private async Task<List<InternalApplication>> GetApplicaitonsAsync()
        {
            HttpResponseMessage response = await client.GetAsync("api/applications").ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<List<InternalApplication>>().ConfigureAwait(false);
            }
            return null;
        }
        #region Queue/Cancel
        private async Task<InternalJob> QueueJobAsync(InternalJob job)
        {
            // Queues the job by sending a PUT to api/update/{id} with updatedstatus 1, and parses
            // the updated job from the reply.
            HttpResponseMessage response = await client.PutAsJsonAsync(string.Format("api/update/{0}", job.id), new QueuedJob()).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<InternalJob>().ConfigureAwait(false);
            }
            return null;
        }
        private async Task<InternalJob> CancelJobAsync(InternalJob job)
        {
            // Posts an empty JSON object to the halt path and parses the job from the reply.
            HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("api/jobs/{0}/halt", job.id), new { }).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<InternalJob>().ConfigureAwait(false);
            }
            return null;
        }
        #endregion

        #region File Requests
        private async Task<List<AssignedInputFile>> GetJobInputFilesAsync(InternalProject project, InternalJob job)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/projects/{0}/inputfiles/{1}", project.id, job.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<List<AssignedInputFile>>().ConfigureAwait(false);
            }
            return null;
        }
        private async Task<List<ProjectFile>> GetProjectFilesAsync(InternalProject project)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/projects/{0}/files", project.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<List<ProjectFile>>().ConfigureAwait(false);
            }
            return null;
        }
        /// <summary>
        /// Parses a reply holding old, new and updated assignments and returns only the old one.
        /// AssignFileToInputArgument passes a ProjectFile, so it resolves to the other overload
        /// below.
        /// </summary>
        private async Task<AssignedInputFile> PostUpdatedInputFileAsync(InternalProject project, InternalJob job, AssignedInputFile inputfile, uint argument)
        {
            HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("api/projects/{0}/assignfile/{1}", project.id, job.id), new { file_id = inputfile.file_id, argument_id = argument, existingfile = "" }).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                AssignedInputFiles files = await response.Content.ReadAsAsync<AssignedInputFiles>().ConfigureAwait(false);
                return files.old;
            }
            return null;
        }
        private async Task<List<OutputFile>> GetOutputFilenamesAsync(InternalProject project, InternalJob job)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/projects/{0}/outputfiles/{1}", project.id, job.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<List<OutputFile>>().ConfigureAwait(false);
            }
            return null;
        }
        /// <summary>
        /// Returns the whole downloaded file as one string.
        /// </summary>
        private async Task<string> GetOutputFileAsync(InternalProject project, OutputFile file)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/projects/{0}/download/{1}", project.id, file.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            return null;
        }
        /// <summary>
        /// Posts the file id with the argument number and parses a single assignment from the
        /// reply.
        /// </summary>
        private async Task<AssignedInputFile> PostUpdatedInputFileAsync(InternalProject project, InternalJob job, ProjectFile projectfile, uint argument)
        {
            HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("api/projects/{0}/assignfile/{1}", project.id, job.id), new { file_id = projectfile.id, argument_id = argument }).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<AssignedInputFile>().ConfigureAwait(false);
            }
            return null;
        }
        #endregion
        
        #region Get
        private async Task<List<InternalJob>> GetJobsAsync(InternalProject project)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/projects/{0}/getjobs", project.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<List<InternalJob>>().ConfigureAwait(false);
            }
            return null;
        }
        private async Task<InternalJob> GetJobAsync(InternalJob job)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/jobs/{0}", job.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<InternalJob>().ConfigureAwait(false);
            }
            return null;
        }
        #region File

        /// <summary>
        /// Sends the whole array as a single part named files[] and parses the reply without
        /// checking the status.
        /// </summary>
        private async Task<UploadedFiles> UploadFileAsync(InternalProject project, byte[] data, string filename)
        {
            HttpContent fileStreamContent = new ByteArrayContent(data);
            fileStreamContent.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");

            using (var formData = new MultipartFormDataContent())
            {
                formData.Add(fileStreamContent, name: "files[]", fileName: filename);

                HttpResponseMessage response = await client.PostAsync(string.Format("api/projects/{0}/upload", project.id), formData).ConfigureAwait(false);
                return await response.Content.ReadAsAsync<UploadedFiles>().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The file part is named with a .part suffix, so data.csv is sent as data.csv.part. The
        /// flags are sent as the strings true and false.
        /// </summary>
        private async Task<UploadedFiles> UploadFileChunksAsync(InternalProject project, byte[] data, string filename, bool is_first, bool is_last)
        {
            HttpContent fileStreamContent = new ByteArrayContent(data);
            fileStreamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            
            using (var formData = new MultipartFormDataContent())
            {
                formData.Add(fileStreamContent, name: "file", fileName: filename+".part");
                formData.Add(new StringContent(is_first ? "true" : "false"), name: "is_first");
                formData.Add(new StringContent(is_last ? "true" : "false"), name: "is_last");

                HttpResponseMessage response = await client.PostAsync(string.Format("api/projects/{0}/uploadChunks", project.id), formData).ConfigureAwait(false);

                // The body is read once, as text, before the status is checked, so the server's
                // error text can go into the exception and the same text is parsed as
                // UploadedFiles on success.
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The body is parsed as an error object even on success. A body that is not JSON
                // therefore throws here, whatever the status.
                var err = JsonConvert.DeserializeObject<GeneralError>(body);

                if(!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(err.error);
                }

                return JsonConvert.DeserializeObject<UploadedFiles>(body);
            }
        }

        /// <summary>
        /// Downloads through the file's own project_id, so no selected project is needed.
        /// </summary>
        private async Task<string> GetInputFileAsync(ProjectFile file)
        {
            HttpResponseMessage response = await client.GetAsync(string.Format("api/projects/{0}/download/{1}", file.project_id, file.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            return null;
        }

        #endregion
        #endregion

        #region Post Requests
        /// <summary>
        /// Posts name, description and application_id, and returns the created project, or null on
        /// an error status.
        /// </summary>
        private async Task<InternalProject> PostCreateProjectAsync(string project_name, string project_description, uint application_id)
        {
            var project = new { name = project_name, description = project_description, application_id = application_id };
            HttpResponseMessage response = await client.PostAsJsonAsync("api/projects", project).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<InternalProject>().ConfigureAwait(false);
            }
            return null;
        }
        /// <summary>
        /// Posts only name and priority. The project id travels in the path.
        /// </summary>
        private async Task<InternalJob> PostCreateJobAsync(string job_name, uint job_priority, uint project_id)
        {
            var job = new { name = job_name, priority = job_priority };
            HttpResponseMessage response = await client.PostAsJsonAsync(string.Format("api/projects/{0}/createjob", project_id), job).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<InternalJob>().ConfigureAwait(false);
            }
            return null;
        }
        #endregion

        #region Delete Requests
        /// <summary>
        /// Succeeds only when the body parses as a JSON boolean. An error status gives false.
        /// </summary>
        private async Task<bool> DeleteProject(InternalProject project)
        {
            HttpResponseMessage response = await client.DeleteAsync(string.Format("api/projects/{0}", project.id)).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsync<bool>().ConfigureAwait(false);
            }
            return false;
        }
        #endregion
        #endregion
    }
}
