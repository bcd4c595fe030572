/*
 * Moves a file into a folder, optionally renaming it to avoid a clash, and falls back to
 * copy-then-delete when the move throws an IOException. MoveOrCopyFile is the entry point. It and
 * the private CopyFile build the target name the same way through GetUniqueFileName, and both
 * report failure by returning an empty string.
 */
using System;
using System.IO;

namespace dbMngLib
{
    public class FileMover
    {
        /// <summary>
        /// Appends _1, _2 and so on before the extension until the name is free. For report.pdf,
        /// with report.pdf and report_1.pdf already present, it returns report_2.pdf. The suffix is
        /// always added to the original base name, never stacked.
        /// </summary>
        private static string GetUniqueFileName(string targetPath)
        {
            string directoryPath = Path.GetDirectoryName(targetPath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(targetPath);
            string fileExtension = Path.GetExtension(targetPath);

            string uniqueFilePath = targetPath;
            int counter = 1;

            while (File.Exists(uniqueFilePath))
            {
                string uniqueFileName = $"{fileNameWithoutExtension}_{counter}{fileExtension}";
                uniqueFilePath = Path.Combine(directoryPath, uniqueFileName);
                counter++;
            }

            return uniqueFilePath;
        }

        /// <summary>
        /// Returns the final path, or "" when the destination is empty, the name is taken, or the
        /// copy fallback could not copy the file.
        /// </summary>
        public static string MoveOrCopyFile(string sourceFile, string destinationFolder, bool makeUniqueIfNeeded)
        {
            if (destinationFolder == "")
            {
                return "";
            }

            // Only an IOException from File.Move starts the copy fallback; other exceptions, such
            // as a missing permission, propagate to the caller.
            try
            {
                string fileName = Path.GetFileName(sourceFile);
                string targetPath = Path.Combine(destinationFolder, fileName);

                if (makeUniqueIfNeeded)
                {
                    targetPath = GetUniqueFileName(targetPath);
                }

                // This is reached with an existing file only when makeUniqueIfNeeded is false,
                // because GetUniqueFileName returns only names that were free when checked. The
                // source is left in place.
                if (File.Exists(targetPath))
                {
                    Console.WriteLine("A file with the same name already exists in the destination folder.");
                    return "";
                }

                File.Move(sourceFile, targetPath);
                return targetPath;

            }
            catch (IOException)
            {
                // If move fails with an I/O error, attempt to copy the file
                string copiedPath = CopyFile(sourceFile, destinationFolder, makeUniqueIfNeeded);

                // Delete the source file only once it was copied
                if (copiedPath != "")
                {
                    // The source is removed only after a successful copy, so a failed fallback
                    // leaves the original untouched. An exception from this delete is not caught
                    // here.
                    File.Delete(sourceFile);
                }
                return copiedPath;
            }
        }

        /// <summary>
        /// Follows the same naming rules as the move path, but catches every exception, writes it
        /// to the console and returns "".
        /// </summary>
        private static string CopyFile(string sourceFile, string destinationFolder, bool makeUniqueIfNeeded)
        {
            try
            {
                string fileName = Path.GetFileName(sourceFile);
                string targetPath = Path.Combine(destinationFolder, fileName);

                if (makeUniqueIfNeeded)
                {
                    targetPath = GetUniqueFileName(targetPath);
                }

                if (File.Exists(targetPath))
                {
                    Console.WriteLine("A file with the same name already exists in the destination folder.");
                    return "";
                }

                File.Copy(sourceFile, targetPath);
                return targetPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while copying the file: " + ex.Message);
            }
            return "";
        }

    }
}
