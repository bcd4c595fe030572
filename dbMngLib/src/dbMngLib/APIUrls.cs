namespace dbMngLib
{
    public class APIUrls
    {

public static string GetDbPath()
        {
            string retStr;
            // Linux gets a fixed absolute path, and any other OS gets a CallaRia subfolder of the
            // machine-wide application data folder, so the final folder name is the same either
            // way.
            if (OperatingSystem.IsLinux())
            {
                retStr = "/app/CallaRia";
            }
            else
            {
                retStr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CallaRia");
            }
            return retStr;



        }

        public static string GetHotfolderURL()
        {
            return GetHotfolderURLNoResource() + "/" + GetHotfolderResource();
        }
        public static string GetHotfolderURLNoResource()
        {
            return "http://localhost:1888";
        }
        public static string GetHotfolderResource()
        {
            return "hotfolders";
        }

        public static string GetTasksURL()
        {
            return GetTasksURLNoResource() + "/" + GetTasksURLResource();

        }
        public static string GetTasksURLNoResource()
        {
            return "http://localhost:1877";
        }
        public static string GetTasksURLResource()
        {
            return "tasks";
        }


        public static string GetSettingsURL()
        {
            return GetSettingsURLNoResource() + "/" + GetSettingsURLResource();
        }
        public static string GetSettingsURLNoResource()
        {
            return "http://localhost:1866";
        }
        public static string GetSettingsURLResource()
        {
            return "settings";
        }



    }
 
}
