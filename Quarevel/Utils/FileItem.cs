using System;

namespace Quarevel.Utils
{
    public class FileItem
    {
        protected String fileName;

        public String FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public FileItem(String fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Used when this object is bound in a ComboBox or in ListView.
        /// </summary>
        /// <returns>A string representation of this file item.</returns>
        public override string ToString()
        {
            // Only the file name is shown, without its folder; a null or empty name gives null.
            return FileUtils.GetFileOnly(fileName);
        }
    }

    public class ApplicationItem : FileItem
    {
        private String appName;
        private String version;

        public String ApplicationName
        {
            get { return appName; }
        }

        public String Version
        {
            get { return version; }
        }

        public ApplicationItem(String fileName, String appName, String version)
            : base(fileName)
        {
            this.appName = appName;
            this.version = version;
        }

        public ApplicationItem(String fileName, String appName)
            : this(fileName, appName, "0.0.0.0")
        {
            // This repeats the assignment already made by the chained constructor.
            this.appName = appName;
        }

        /// <summary>
        /// Used when this object is bound in a ComboBox or in ListView.
        /// </summary>
        /// <returns>A string representation of this file item.</returns>
        public override string ToString()
        {
            return ApplicationName;
        }
    }
}
