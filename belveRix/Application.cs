/*
 * Wraps internal records in public read-only views, plus two small holder types. Application,
 * Project and Job each take their matching internal record in the constructor and copy its fields
 * into properties with private setters, so outside code can read the values but not change them.
 * Project points to an application through application_id, and Job points to a project through
 * project_id. ApplicationIdentifier holds an executable name for display, and GeneralError carries
 * an error message.
 */
using System;
using static belveRix.belveRix;

namespace belveRix {
    /// <summary>
    /// Names an application by its executable_name, which ToString() returns.
    /// </summary>
    public class ApplicationIdentifier {
        private readonly string executable_name;

        public ApplicationIdentifier(string executable_name) {
            this.executable_name = executable_name;
        }

        public override string ToString() {
            return executable_name;
        }
    }
    /// <summary>
    /// Carries an error message. Unlike the other types, its property has a public setter, so the
    /// message can be replaced after construction.
    /// </summary>
    public class GeneralError {
        public string error { get; set; }

        public GeneralError(string e) {
            this.error = e;
        }

    }
    public class Application {
        public uint id { get; private set; }
        public string executable_name { get; private set; }
        public string executable_flags { get; private set; }
        public string display_name { get; private set; }
        public DateTime created_at { get; private set; }
        public DateTime updated_at { get; private set; }

        /// <summary>
        /// The properties keep the values that a held at construction, so later reassigning a's
        /// fields does not change this object.
        /// </summary>
        public Application(InternalApplication a) {
            this.id = a.id;
            this.executable_name = a.executable_name;
            this.executable_flags = a.executable_flags;
            this.display_name = a.display_name;
            this.created_at = a.created_at;
            this.updated_at = a.updated_at;
        }
    }
    public class Project {
        public uint id { get; private set; }
        public uint application_id { get; private set; }
        public string name { get; private set; }
        public string description { get; private set; }

        /// <summary>
        /// application_id is expected to match the id of an Application, but nothing here checks
        /// that.
        /// </summary>
        public Project(InternalProject p) {
            this.id = p.id;
            this.application_id = p.application_id;
            this.name = p.name;
            this.description = p.description;
        }
    }
    public class Job {
        public uint id { get; private set; }
        public string name { get; private set; }
        public uint project_id { get; private set; }
        public uint priority { get; private set; }
        public uint status { get; private set; }
        public uint user_id { get; private set; }
        public string output { get; private set; }
        public DateTime created_at { get; private set; }

        /// <summary>
        /// Every property, including status and priority as raw uint values, is passed through from
        /// j unchanged, with no validation or mapping.
        /// </summary>
        public Job(InternalJob j) {
            this.id = j.id;
            this.name = j.name;
            this.project_id = j.project_id;
            this.priority = j.priority;
            this.status = j.status;
            this.user_id = j.user_id;
            this.output = j.output;
            this.created_at = j.created_at;
        }
    }
}
