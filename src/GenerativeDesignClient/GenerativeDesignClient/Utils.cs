/*
 * Resolves paths and host details from the executing assembly's folder: the release app path, a
 * samples folder chosen by UI culture, and a user-data folder under LocalApplicationData named
 * after the host version. The field initializers, including the LanguageFlag call for samplesPath,
 * run before the static constructor body, which then sets hostVersion and appUserData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace GenerativeDesign
{
    public static class Utils
    {
        public static readonly String appPathRelease = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../../../../Extra/GenerativeDesign/GenerativeDesignClient", "GenerativeDesign.exe");
        public static readonly String appUserData;
        public static readonly String hostVersion;
        public static readonly String samplesPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../../../../Samples", LanguageFlag(), "Revit/GD");

        static Utils ()
        {
            var rootDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Takes the first run of four digits anywhere in the path, so "C:\Apps\2024\Addin"
            // yields "2024".
            hostVersion = Regex.Match(rootDirPath, @"\d{4}").Value;
            if (string.IsNullOrEmpty(hostVersion)){
                if (rootDirPath.Contains("Preview")){hostVersion = "Preview";} else {hostVersion = "default";}
            }
            appUserData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), $"Autodesk/Dynamo Player/{hostVersion}/dplayergd");
        }
        
        /// <summary>
        /// Walks up the base-class chain, reducing each constructed generic to its open definition,
        /// so typeof(List&lt;&gt;) matches List&lt;int&gt;. It stops before Object and ignores
        /// interfaces.
        /// </summary>
        public static bool IsSubclassOfRawGeneric (Type generic, Type toCheck)
        {
            while (toCheck != null && toCheck != typeof (Object)){
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition () : toCheck;
                if (generic == cur) {
                    return true;
                }
                toCheck = toCheck.BaseType;
            }
            return false;
        }

        public static string LanguageFlag()  
        {  
            var languages = new HashSet<string> {"cs-CZ", "de-DE", "en-GB", "en-US", "es-ES", "fr-FR", "it-IT", "ja-JP", "ko-KR", "pl-PL", "pt-BR", "ru-RU", "zh-CN", "zh-TW"};
            var languageFlag = Thread.CurrentThread.CurrentUICulture.ToString();
            // The match ignores case, so "de-de" is returned as given, while an unlisted culture
            // such as "de-AT" falls back to "en-US".
            if (!languages.Any(s => s.Equals(languageFlag, StringComparison.InvariantCultureIgnoreCase)))
                languageFlag = "en-US";
            return languageFlag;
        } 

        public static bool IsAtLeastVersion(this Assembly assembly, Version minVersion)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            return assembly.GetName().Version >= minVersion;
        }
    }
}
