// Stand-in for the US edition SDK's session (PeachtreeSession): lists the companies kept in the
// "Company" folder beside the API folder, answers and records the application's access to each
// company (company.json "Access"), and opens a company whose records live in files in its folder.
using System.Web.Script.Serialization;

namespace Sage.Peachtree.API
{
    public enum AuthorizationResult { NoCredentials, Granted, Pending, CompanyLocked, LoginRestricted, Denied, CorruptedOrTampered }

    public sealed class PeachtreeSession : IDisposable
    {
        private string _application;

        /// <summary>
        /// This stub refuses only a null key and accepts any other string as the application,
        /// whereas the SDK checks the application key when the session begins.
        /// </summary>
        public void Begin(string applicationKey) => _application = applicationKey ?? throw new ArgumentNullException(nameof(applicationKey));

        public void End() => _application = null;

        public void Dispose() => End();

        public IReadOnlyList<CompanyIdentifier> CompanyList()
        {
            var root = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(PeachtreeSession).Assembly.Location)), "Company");
            return !Directory.Exists(root) ? new List<CompanyIdentifier>() : Directory.GetDirectories(root)
                .Where(folder => File.Exists(Path.Combine(folder, CompanyIdentifier.FileName)))
                .OrderBy(folder => folder, StringComparer.Ordinal)
                .Select(folder => new CompanyIdentifier(folder)).ToList();
        }

        public AuthorizationResult VerifyAccess(CompanyIdentifier company) => company.Access(Application) ?? AuthorizationResult.NoCredentials;

        /// <summary>An application the company has not answered yet is recorded as pending.</summary>
        public AuthorizationResult RequestAccess(CompanyIdentifier company)
        {
            var answer = company.Access(Application);
            if (answer.HasValue) return answer.Value;
            company.RecordAccess(Application, AuthorizationResult.Pending);
            return AuthorizationResult.Pending;
        }

        public Company Open(CompanyIdentifier company)
        {
            if (VerifyAccess(company) != AuthorizationResult.Granted) throw new UnauthorizedAccessException("The application has no access to " + company.CompanyName + ".");
            return new Company(company.Path);
        }

        private string Application => _application ?? throw new InvalidOperationException("The session has not begun.");
    }

    public sealed class CompanyIdentifier
    {
        internal const string FileName = "company.json";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal CompanyIdentifier(string path)
        {
            Path = path;
            var values = Read();
            CompanyName = (string)values["CompanyName"];
            Guid = Guid.Parse((string)values["Guid"]);
            SchemaVersion = (string)values["SchemaVersion"];
        }

        public string CompanyName { get; }
        public string Path { get; }
        public Guid Guid { get; }
        public string SchemaVersion { get; }

        internal AuthorizationResult? Access(string application)
        {
            return Read().TryGetValue("Access", out var access) && access is Dictionary<string, object> answers && answers.TryGetValue(application, out var answer)
                ? (AuthorizationResult)Enum.Parse(typeof(AuthorizationResult), (string)answer) : (AuthorizationResult?)null;
        }

        internal void RecordAccess(string application, AuthorizationResult answer)
        {
            var values = Read();
            if (!(values.TryGetValue("Access", out var access) && access is Dictionary<string, object> answers)) values["Access"] = answers = new Dictionary<string, object>();
            answers[application] = answer.ToString();
            File.WriteAllText(System.IO.Path.Combine(Path, FileName), Json.Serialize(values));
        }

        private Dictionary<string, object> Read() => Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(System.IO.Path.Combine(Path, FileName)));
    }
}
