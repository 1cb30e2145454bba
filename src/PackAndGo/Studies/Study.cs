using System;
using System.IO;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace GenerativeDesign.Dynamo.PackAndGo.Studies
{
    /// <summary>
    /// The study info of an older Generative Design study.
    /// </summary>
    public class StudyInfo
    {
        public string Description { get; set; }

        public JToken DefaultStudySettings { get; set; }
    }

    /// <summary>
    /// An older Generative Design study: its info and thumbnail in the graph's dependencies folder.
    /// </summary>
    public class Study
    {
        private const string StudyInfoFileName = "Study.info";
        private const string ImageFileName = "Study.png";

        private readonly string dependenciesDirectory;

        public Study(string dynPath)
        {
            dependenciesDirectory = PackAndGoManager.DependenciesDirectoryPath(dynPath);
        }

        /// <summary>
        /// The study's thumbnail, or null where there is none.
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                var path = Path.Combine(dependenciesDirectory, ImageFileName);
                if (!File.Exists(path))
                    return null;

                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                return image;
            }
        }

        public void DeleteImage() => Delete(ImageFileName);

        public void DeleteStudyInfo() => Delete(StudyInfoFileName);

        private void Delete(string fileName)
        {
            var path = Path.Combine(dependenciesDirectory, fileName);
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// The study info in the folder, or null where there is none.
        /// </summary>
        public static StudyInfo FindStudyInfo(string folder)
        {
            var path = Path.Combine(folder, StudyInfoFileName);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)).ToObject<StudyInfo>() : null;
        }
    }
}
