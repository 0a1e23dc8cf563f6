using System;
using System.IO;
using System.Windows.Forms;
using GarroLio;

namespace Quarevel.Utils 
{
	/// <summary>
	/// A few file-related utility methods.
	/// </summary>
	/// <created>20060329</created>
	/// <modified>20080103</modified>
	
	public class FileUtils 
	{
	
		
		/// <summary>
		/// A null or empty path gives null; when the separator is missing, the whole input is
		/// returned.
		/// </summary>
		public static string GetFileOnly(string filePath, string separator)
		{
			string ret = null;
			
			if ((filePath != null) && (filePath.Length > 0))
			{
				int lastIndex = filePath.LastIndexOf(separator);
				if (lastIndex >= 0)
				{
					// Only the separator's first character is skipped, so a longer separator
					// leaves its tail in the result.
					ret = filePath.Substring(lastIndex + 1);
				}
				else
				{
					ret = filePath;
				}
			}
			
			return ret;
		}

		
		public static string GetFileOnly(string filePath)
		{
			return GetFileOnly(filePath, Path.DirectorySeparatorChar.ToString());
		}

		public static string GetFilePath(string filePath, bool addTrailingSlash)
		{
			string ret = null;

			char dirSep = Path.DirectorySeparatorChar;
			if ((filePath != null) && (filePath.Length > 0))
			{
				int lastIndex = filePath.LastIndexOf(dirSep);
				if (lastIndex >= 0)
				{
					// For "C:\a\b.jpg" this gives "C:\a", or "C:\a\" when addTrailingSlash is set.
					ret = filePath.Substring(0, lastIndex + (addTrailingSlash ? 1 : 0));
				}
				else
				{
					ret = string.Format("{0}{1}", 
                        filePath, 
                        ((addTrailingSlash && filePath[filePath.Length - 1] != dirSep ) ? dirSep.ToString() : string.Empty));
				}
			}
			
			return ret;
		}
		
		
		public static string GetFilePath(string filePath)
		{
			return GetFilePath(filePath, false);
		}

        /// <summary>
        /// Retrieves the name of the last folder on the way to the image
        /// </summary>
		/// <param name="filePath">the path of the image</param>
		/// <returns>the name of the immediate folder</returns>
        public static string GetImmediateFolderName(string filePath)
        {
            string ret = null;

            if ((filePath != null) && (filePath.Length > 0))
            {

                string folder = GetFilePath(filePath);
                // A path with no separator gives the input itself; the last folder found is then
                // the input.
                if (folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    // get rid of the trailing / in order to get the folder name
                    folder = folder.Substring(0, folder.Length - 1);
                }

                // loking for the first occurency before the last one
                int lastIndex = folder.LastIndexOf(Path.DirectorySeparatorChar);
                // With no separator left, e.g. "C:", the whole string is returned.
                if (lastIndex >= 0)
                {
                    // we found it
                    ret = folder.Substring(lastIndex + 1);
                }
                else
                {
                    // we didn't find it; this means we only have a drive letter as path, 
                    // so we just return it
                    ret = folder;
                }
            }

            return ret;
        }

        /// <summary>
        /// Retrieves the file name without extension and, optionally,
        /// the file path.
        /// </summary>
        /// <remarks>Do not use this method to retrieve the file, without path, from an URI
        /// literal containing a name and a separator (like file:///usr/local)</remarks>
        /// <param name="filePath">The path to the parsed file</param>
        /// <param name="keepPath">Whether to keep the path</param>
        /// <returns>The file name without extension</returns>
        public static string GetFileWithoutExt( string filePath, bool keepPath )
        {
            if( filePath == null )
                return null;
            
            // A path of one character gives null, not the name itself.
            if( filePath.Length <= 1 )
                return null;
            
            string file = keepPath ? filePath : GetFileOnly( filePath );
            // A leading dot does not count, so ".hidden" stays whole; "a.b.c" becomes "a.b".
            return (( file.LastIndexOf( "." ) > 0 ) ? file.Substring( 0, file.LastIndexOf( "." ) ) : file );
        }

        /// <summary>
        /// Retrieves the file extension from a path
        /// </summary>
        /// <param name="filePath">The path to the file</param>
        /// <returns>The extension without the dot</returns>
        public static string GetFileExtension( string filePath )
        {
            string ret = string.Empty;
            
            if( filePath != null )
                if(( filePath.LastIndexOf( "." ) > 0 ) && ( filePath.LastIndexOf( "." ) > filePath.LastIndexOf( "\\" ) ) )
                {
                    ret = filePath.Substring( filePath.LastIndexOf( "." ) + 1 );
                } 

            return ret;
        }

        public static string AddSuffixTofile( string fileName, string suffix )
        {
            string extension = FileUtils.GetFileExtension( fileName );
            if( extension.Length > 0 )
            {
                // "C:\a\pic.jpg" with "_1" becomes "C:\a\pic_1.jpg".
                return String.Format( "{0}{1}.{2}", FileUtils.GetFileWithoutExt( fileName, true ), suffix, extension );
            }
            else
            {
                return String.Format( "{0}{1}", fileName, suffix );
            }
        }

        /// <summary>
        /// Retrieves the file name without extension, <b>but</b> without the path.
        /// </summary>
        /// <param name="filePath">The path to the parsed file</param>
        /// <returns>The file name</returns>
        public static string GetFileWithoutExt( string filePath )
        {
            return GetFileWithoutExt( filePath, false );
        }
		
		public static bool DirectoryIsEmpty( string dirPath )
		{
			DirectoryInfo d = new DirectoryInfo( dirPath );
			// Throws if the directory does not exist.
			return (( d.GetFiles().Length == 0 ) && ( d.GetDirectories().Length == 0 ));
		}
		
		
        /// <summary>
        /// Verifies whether a given extension can be found in the images array
        /// </summary>
        /// <param name="ext">the image extension</param>
        /// <returns>TRUE if it was found, FALSE otherwise</returns>
        public static bool IsImageExtension(string ext)
        {
			// The comparison is exact and case-sensitive, so callers pass a lowercase extension
			// without the dot.
			if (Array.IndexOf(QuarevelConstants.AllImagesExtensions, ext) >= 0)
				return true;

			foreach (string[] allExtensions in QuarevelConstants.AllImagesExtensionsByType)
				if (Array.IndexOf(allExtensions, ext) >= 0)
					return true;

            return false;
        }

        /// <summary>
        /// Verifies whether a given file is an image
        /// </summary>
        /// <param name="fileName">The name of the file</param>
        /// <returns>TRUE if it is an image, FALSE otherwise</returns>
        public static bool IsImageFile(string fileName)
        {
            if (!fileName.StringIsSet())
                return false;
            
            string ext = Path.GetExtension(fileName);
            if (!ext.StringIsSet())
                return false;
            
            // The leading dot is dropped and the text is lowercased to match the lookup above.
            return IsImageExtension(Path.GetExtension(fileName).Substring(1).ToLower());
        }

        public static void DeleteFile( string file )
        {
            // Any failure to delete is swallowed, so a locked file stays without notice.
            if(System.IO.File.Exists(file))
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch( Exception )
                {
                }
            }
        }

		public static void CleanImportTempFolder(string[] files)
		{
			if (files == null)
				return;

			foreach (string file in files)
			{
				string tmpFolder = Path.GetDirectoryName(file);
				string lastFolder = Path.GetFileName(tmpFolder);
				string sysTmpFolderPath = Path.GetDirectoryName(tmpFolder);
				DirectoryInfo diParentTmpFolder = new DirectoryInfo(Path.GetTempPath());
				string parentTmpFolderName = diParentTmpFolder.FullName;

                // Only folders with the export prefix and a 35-character name are removed, along
                // with everything inside them; other folders are left alone.
                if (lastFolder.StartsWith(QuarevelConstants.ImportTempFolderPrefix) &&
                    lastFolder.Length == QuarevelConstants.ImportTempFolderLength && // 25 for the prefix, 5 for the process id and 5 for Application.StartupPath.GetHashCode()
                    Directory.Exists(tmpFolder))
				{
					Directory.Delete(tmpFolder, true);
				}
			}
		}

		public static bool CleanTempFile(string tempFileName)
		{
			// delete the file only if it is in the temp folder
			try
			{
				string sysTempPath = Path.GetTempPath();
				string filePath = FileUtils.GetFilePath(tempFileName, true);

				// The file is deleted only when it sits directly in the system temp folder,
				// compared without regard to case; files in its subfolders are left.
				if (sysTempPath.ToLower() == filePath.ToLower())
				{
					File.Delete(tempFileName);
					MiscUtils.TraceMsg("CleanTempFile deleted file '{0}'", tempFileName);
				}
                else
                {
                    MiscUtils.TraceMsg("CleanTempFile DIDN'T delete file '{0}'", tempFileName);
                    return false;
                }
			}
			catch (Exception ex)
			{
				MiscUtils.TraceMsg("Got exception trying to delete file '{0}':\n{1}", tempFileName, ex);
				return false;
			}

            // Returns true only after a delete attempt that did not throw.
            return true;
		}

		public static void CleanTempFiles()
		{
			string[] tempFileNames = RegistryAccess.TemporaryFiles;
			if (tempFileNames == null || tempFileNames.Length == 0)
				return;

			foreach (string tempFileName in tempFileNames)
				CleanTempFile(tempFileName);

			// The stored list is cleared even when some deletes failed, so those files are not
			// retried.
			RegistryAccess.TemporaryFiles = null;
		}
	}
}
