/*
 * Builds physical folder paths and matching URLs for temporary files under the web application
 * folder, separated by web version, by user, and for report and unload output. A single instance
 * is obtained through Current, which reads it from WSCache under the key "pathProvider" or builds
 * one with the current user's RealServerAddress and stores it there. Most path getters and Map
 * methods make sure the physical folder exists before returning, logging and rethrowing any
 * creation error, so reading a property can touch the disk. URLs start with the stored server
 * address or, in the Relative variants, with TEMP and no address.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using Keysystems.DKS;
using WebDKS.Common;

namespace WebDKS
{
    [Serializable]
    public class PathProvider
    {
        /// <summary>
        /// Base URL for the virtual paths; CommonVirtual and MapVirtualRepGen append TEMP to it
        /// with no separator, so it is expected to end with a slash.
        /// </summary>
        private string m_realServerAddress;

        /// <summary>
        /// Private, so instances are created only inside Current.
        /// </summary>
        private PathProvider() { }

        public static PathProvider Current
        {
            get
            {
                // A cache miss, or a cached object of another type, gives null here, and a new
                // instance is built.
                PathProvider result = WSCache.Get("pathProvider") as PathProvider;
                if (result == null)
                {
                    result = new PathProvider();
                    // Setting the address through the property already stores the instance in
                    // WSCache; the Set below stores it again under the same key.
                    result.RealServerAddress = UserID.Current.RealServerAddress;
                    WSCache.Set(result, "pathProvider");
                }
                return result;
            }
        }

        public string PhisicalPath
        {
            get
            {
                // MapPath of the empty string maps the folder of the current request; when that
                // request comes through ajaxpro, "\ajaxpro" is replaced by a backslash, so a path
                // ending in \site\ajaxpro becomes \site\ with a trailing backslash.
                return HttpContext.Current.Server.MapPath(string.Empty).Replace("\\ajaxpro", "\\");
            }
        }

        public string VirtualPath
        {
            get
            {
                // Returns the stored address as is and, unlike the other path properties, creates
                // no folder.
                return m_realServerAddress;
            }
        }

        public string UserPhisical
        {
            get
            {
                // User folder named by the trimmed user name inside CommonPhisical; reading
                // CommonPhisical first creates the shared version folder.
                string folder = string.Format("{0}\\{1}", CommonPhisical, UserID.Current.Name.Trim());
                try
                {
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                }
                catch (Exception exc)
                {
                    // The failure is logged and rethrown, so callers receive the original
                    // exception and no path.
                    Logger.ERROR("Ошибка создания временной папки.", exc);
                    throw;
                }
                return folder;
            }
        }

        public string UserVirtual
        {
            get
            {
                // Read for its side effect: UserPhisical creates the physical user folder, so the
                // check below only guards that same folder.
                string folderPhis = string.Format(@"{0}", UserPhisical);
                // URL counterpart joined with a forward slash, CommonVirtual + "/" + user name.
                string folder = string.Format("{0}/{1}", CommonVirtual, UserID.Current.Name.Trim());
                try
                {
                    if (!Directory.Exists(folderPhis)) Directory.CreateDirectory(folderPhis);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки.", exc);
                    throw;
                }
                return folder;
            }
        }

        public string UserVirtualRelative
        {
            get
            {
                string folderPhis = string.Format(@"{0}", UserPhisical);
                // Same as UserVirtual but rooted at TEMP/<version> with no server address.
                string folder = string.Format("{0}/{1}", CommonVirtualRelative, UserID.Current.Name.Trim());
                try
                {
                    if (!Directory.Exists(folderPhis)) Directory.CreateDirectory(folderPhis);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки.", exc);
                    throw;
                }
                return folder;
            }
        }

        public string CommonPhisical
        {
            get
            {
                // Shared temp root <PhisicalPath>\TEMP\<WEB_VERSION>; the version level keeps
                // files of different web versions apart.
                string folder = string.Format(@"{0}\TEMP\{1}", PhisicalPath, DKSConst.WEB_VERSION);
                try
                {
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки.", exc);
                    throw;
                }
                return folder;
            }
        }

        public string CommonPhisicalUnloads
        {
            get
            {
                // Unload files live in a separate TEMP\UNLOADS\<version> tree, not under
                // CommonPhisical.
                string folder = string.Format(@"{0}\TEMP\UNLOADS\{1}", PhisicalPath, DKSConst.WEB_VERSION);
                try
                {
                    if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки (...UNLOADS...).", exc);
                    throw;
                }
                return folder;
            }
        }

        public string CommonVirtual
        {
            get
            {
                // Reading CommonPhisical creates the physical folder this URL points to.
                string folderPhis = string.Format("{0}", CommonPhisical);
                // Address, "TEMP/" and the version are concatenated directly, so the address must
                // carry its own trailing slash.
                string folder = string.Format("{0}TEMP/{1}", m_realServerAddress, DKSConst.WEB_VERSION);
                try
                {
                    if (!Directory.Exists(folderPhis)) Directory.CreateDirectory(folderPhis);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки.", exc);
                    throw;
                }
                return folder;
            }
        }

        public string CommonVirtualUnloads
        {
            get
            {
                string folderPhis = string.Format("{0}", CommonPhisicalUnloads);
                // Same layout as CommonVirtual, with UNLOADS inserted after TEMP.
                string folder = string.Format("{0}TEMP/UNLOADS/{1}", m_realServerAddress, DKSConst.WEB_VERSION);
                try
                {
                    if (!Directory.Exists(folderPhis)) Directory.CreateDirectory(folderPhis);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки (...UNLOADS...).", exc);
                    throw;
                }
                return folder;
            }
        }


        public string CommonVirtualRelative
        {
            get
            {
                string folderPhis = string.Format("{0}", CommonPhisical);
                // Carries no server address and no leading slash.
                string folder = string.Format("TEMP/{0}", DKSConst.WEB_VERSION);
                try
                {
                    if (!Directory.Exists(folderPhis)) Directory.CreateDirectory(folderPhis);
                }
                catch (Exception exc)
                {
                    Logger.ERROR("Ошибка создания временной папки.", exc);
                    throw;
                }
                return folder;
            }
        }

        public string MapCommonPhisical(string subFolder)
        {
            // subFolder is appended as given, so it may hold nested segments;
            // Directory.CreateDirectory creates every missing level.
            string folder = string.Format(@"{0}\{1}", CommonPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return folder;
        }

        public string MapCommonVirtual(string subFolder)
        {
            // Creates the same physical folder as MapCommonPhisical but returns the matching URL;
            // subFolder goes unchanged into a backslash path and a slash URL, so a single-segment
            // name maps the same way in both.
            string folder = string.Format(@"{0}\{1}", CommonPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return string.Format("{0}/{1}", CommonVirtual, subFolder);
        }

        public string MapCommonVirtualRelative(string subFolder)
        {
            // Same folder creation as MapCommonVirtual, returning the address-free form.
            string folder = string.Format(@"{0}\{1}", CommonPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return string.Format("{0}/{1}", CommonVirtualRelative, subFolder);
        }

        public string MapUserPhisical(string subFolder)
        {
            // Per-user variant of MapCommonPhisical; reading UserPhisical also creates the shared
            // and user folders.
            string folder = string.Format(@"{0}\{1}", UserPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return folder;
        }

        public string MapUserVirtual(string subFolder)
        {
            // Creates the per-user subfolder and returns its URL under UserVirtual.
            string folder = string.Format(@"{0}\{1}", UserPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return string.Format("{0}/{1}", UserVirtual, subFolder);
        }

        public string MapUserVirtualRelative(string subFolder)
        {
            // As MapUserVirtual, but the URL starts at TEMP with no server address.
            string folder = string.Format(@"{0}\{1}", UserPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return string.Format("{0}/{1}", UserVirtualRelative, subFolder);
        }

        public string MapUserVirtualPrint(string subFolder)
        {
            // Unlike the other Map methods it does not create the subfolder; only the user folder
            // is created, through UserVirtual.
            string folder = string.Format("{0}/{1}", UserVirtual, subFolder);
            return folder;
        }

        public string MapUserPhisicalPrint(string subFolder)
        {
            // Physical counterpart of MapUserVirtualPrint; gives the same result as
            // MapUserPhisical.
            string folder = string.Format(@"{0}\{1}", UserPhisical, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return folder;
        }

        public string MapVirtualRepGen(bool Excel)
        {
            string Excl = "";
            // Excel reports get an extra level: TEMP/Report/Excel/<version>/<user> against
            // TEMP/Report/<version>/<user>.
            if (Excel) { Excl = "Excel/"; }
            string folder = string.Format(@"TEMP/Report/{0}{1}/{2}", Excl,DKSConst.WEB_VERSION, UserID.Current.Name.Trim());
            // VirtualPath is prefixed with no separator, and no folder is created here;
            // MapPhisicalRepGen creates the physical one.
            folder = VirtualPath + folder;
            return folder;
        }

        public string MapPhisicalRepGen(bool Excel)
        {
            string Excl = "";
            if (Excel) { Excl = "Excel\\"; }
            // MapPhisical already creates the folder, so the check below normally finds it
            // present.
            string folder = MapPhisical(string.Format(@"TEMP\Report\{0}{1}\{2}", Excl, DKSConst.WEB_VERSION, UserID.Current.Name.Trim()));
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания временного каталога.", exc);
                throw;
            }
            return folder;
        }

        public string MapPhisical(string subFolder)
        {
            // Joins a path relative to the application folder and creates every missing level.
            string folder = string.Format(@"{0}\{1}", PhisicalPath, subFolder);
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception exc)
            {
                Logger.ERROR("Ошибка создания каталога.", exc);
                throw;
            }
            return folder;
        }


     

        public string RealServerAddress
        {
            get { return m_realServerAddress; }
            set
            {
                m_realServerAddress = value;
                // Storing the instance again on each change keeps the cached copy in step with the
                // new address for later reads of Current.
                WSCache.Set(this, "pathProvider");
            }
        }
    }
}
