/*
 * Runs the database update scripts that lie beside TIMECARD_Create.sql in the install folder's
 * Database folder: <prefix>_Update_<version>.sql for each version after the database's up to
 * the target, in order, and <prefix>_WrapUp.sql as the wrap-up step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brabenia.TimeCard.Core;
using Brabenia.TimeCard.DbMgr;
using Brabenia.TimeCard.DbMgr.utils;
using ContextEAU = eAU_DbMgr.ContextEAU;

namespace Brabenia.TimeCard.DatabaseUpdate
{
    public abstract class GenerateUpdateSkripts
    {
        private readonly string _prefix;
        private readonly Settings _database;
        private string _user;
        private string _password;

        protected GenerateUpdateSkripts(string prefix, Settings database)
        {
            _prefix = prefix;
            _database = database;
            RenewSAPassword();
        }

        /// <summary>
        /// Re-reads the login that the scripts run with from the settings.
        /// </summary>
        public void RenewSAPassword()
        {
            var properties = new ApplicationProperties();
            _user = properties.Get(Settings.SQLDbUser);
            _password = properties.Get(SecretSettings.AppId);
        }

        protected string Connection
        {
            get
            {
                var properties = new ApplicationProperties();
                return ContextTIMECARD.CreateConnection(_user, _password, properties.Get(Settings.SQLHost), properties.Get(Settings.SQLServer), properties.Get(_database));
            }
        }

        private static string ScriptFolder => new ApplicationProperties().Get(Settings.InstallPath) + @"\Database";

        /// <summary>
        /// The update scripts whose version lies after from and up to to, oldest first.
        /// </summary>
        protected IEnumerable<string> Scripts(string from, string to)
        {
            if (!Directory.Exists(ScriptFolder))
                return Enumerable.Empty<string>();
            var prefix = _prefix + "_Update_";
            return Directory.GetFiles(ScriptFolder, prefix + "*.sql")
                .Select(file => (File: file, Version: Version.Parse(Path.GetFileNameWithoutExtension(file).Substring(prefix.Length))))
                .Where(script => script.Version > Version.Parse(from) && script.Version <= Version.Parse(to))
                .OrderBy(script => script.Version)
                .Select(script => File.ReadAllText(script.File));
        }

        /// <summary>
        /// Runs the wrap-up script through the given context, or on the update login's own
        /// connection when none is given.
        /// </summary>
        public void ExecuteWrapUp(ContextTIMECARD context)
        {
            var file = ScriptFolder + @"\" + _prefix + "_WrapUp.sql";
            if (!File.Exists(file))
                return;
            if (context == null)
                DatabaseUtils.ExecuteScript(Connection, File.ReadAllText(file));
            else
                ExecuteScript(context.Database, File.ReadAllText(file));
        }

        /// <summary>
        /// Runs the script's batches on the context's connection.
        /// </summary>
        protected static void ExecuteScript(System.Data.Entity.Database database, string script)
        {
            foreach (var batch in DatabaseUtils.SplitBatches(script))
                database.ExecuteSqlCommand(batch);
        }
    }

    public class TCGenerateUpdateSkripts : GenerateUpdateSkripts
    {
        private static TCGenerateUpdateSkripts _instance;

        private TCGenerateUpdateSkripts() : base("TIMECARD", Settings.SQLDatabase) { }

        public static TCGenerateUpdateSkripts Instance() => _instance ??= new TCGenerateUpdateSkripts();

        public void StartUpdate(string from, string to)
        {
            foreach (var script in Scripts(from, to))
                DatabaseUtils.ExecuteScript(Connection, script);
        }
    }
}

namespace eAU_DatabaseUpdate
{
    public class EAUGenerateUpdateSkripts : Brabenia.TimeCard.DatabaseUpdate.GenerateUpdateSkripts
    {
        private static EAUGenerateUpdateSkripts _instance;

        private EAUGenerateUpdateSkripts() : base("eAU_TIMECARD", Settings.EAUDatabase) { }

        public static EAUGenerateUpdateSkripts Instance() => _instance ??= new EAUGenerateUpdateSkripts();

        public void StartUpdate(string from, string to, ContextEAU context)
        {
            foreach (var script in Scripts(from, to))
                ExecuteScript(context.Database, script);
        }
    }
}
