/*
 * Maps each deployment environment to its display name, folder short name and authentication URLs.
 * GetEnvironments builds the fixed table, and each GetEnvironment overload looks it up by enum
 * value or by short name. The current environment comes from Config.Instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Updater
{
    internal static class Constants
    {
        public static List<EnvironmentInfo> GetEnvironments()
        {
            // A new list and new EnvironmentInfo objects are built on every call, so callers never
            // share instances.
            return new List<EnvironmentInfo>()
            {
                new EnvironmentInfo(HSEnvironment.Development, "Development", "dev", "https://auth-dev.example/user"),
                new EnvironmentInfo(HSEnvironment.QA, "QA", "qa", "https://auth-qa.example/user"),
                new EnvironmentInfo(HSEnvironment.Staging, "Staging", "staging", "https://auth-staging.example/user"),
                new EnvironmentInfo(HSEnvironment.LiveDB, "Live DB", "livedb", "https://auth-livedb.example/user"),
                new EnvironmentInfo(HSEnvironment.Production, "Production", "", "https://auth.example/user"),
            };
        }

        /// <summary>
        /// Returns null when nothing matches, for example when environment is null.
        /// </summary>
        public static EnvironmentInfo GetEnvironment(HSEnvironment? environment)
        {
            return GetEnvironments().Where(i => i.Environment == environment).FirstOrDefault();
        }

        public static EnvironmentInfo GetEnvironment()
        {
            return GetEnvironment(Config.Instance.Environment);
        }

        public static EnvironmentInfo GetEnvironment(string shortName)
        {
            // The match ignores case, so "QA" finds the qa entry, and an empty string finds
            // Production.
            return GetEnvironments().Where(i => string.Compare(i.ShortName, shortName, true) == 0).FirstOrDefault();
        }
    }

    internal class EnvironmentInfo
    {
        public EnvironmentInfo(HSEnvironment env, string description, string shortName, string authenticateBase)
        {
            // An app setting named after the enum value, such as "AuthenticateBase.QA", replaces
            // the built-in base URL when present.
            authenticateBase = ConfigurationManager.AppSettings["AuthenticateBase." + env] ?? authenticateBase;
            this.Environment = env;
            this.Description = description;
            this.ShortName = shortName;
            this.AuthenticateUrl = authenticateBase + "/authenticate";
            this.LogoutUrl = authenticateBase + "/signout";
        }
        public HSEnvironment Environment { get; set; }
        public string Description { get; set; }
        public string ShortName { get; set; }
        public string AuthenticateUrl { get; set; }
        public string LogoutUrl { get; set; }
        public override string ToString()
        {
            return Description;
        }
    }
}
