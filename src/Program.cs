using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;


/// <summary>
/// This program adds the URL you want to access to registry that allows that site 
/// to automatically sign on via ADFS when you try to access it.
/// 
/// NOTE: Use this application after the Azure Team has configured an App Registration
///       to allow a user to log on to your Azure subscription.  They will start the 
///       process and provide you with the URL to access the Remote Application.
/// </summary>

namespace OpenIE
{
    class Program
    {
        static void Main(string[] args)
        {
            //Read URL from the input file
            string urlStr = ReadURLfromFile();
            // Empty means the file was missing, unreadable or had a blank first line.
            if (urlStr.Length > 0)
            {
                //make sure the URL has a HTTP prepended to the rest of the string
                if (urlStr.Substring(0, 4) != "http")
                    urlStr = $"https://{urlStr}";

                //Get the main property of the string that will be part of the Registry key
                var myuri = new Uri(urlStr);
                string mainStr = myuri.Host;
                // Only the first host label becomes the subkey under msappproxy.net, so
                // "app.msappproxy.net" yields "app" and the domain suffix is hardcoded in the
                // path.
                string[] str = mainStr.Split('.');
                
                //Change Windows Registry for new URL property
                ConfigureWindowsRegistry(str[0]);

                //Change Windows Registry with the other header/value paires
                writeToRegistey();

                //Open the URL with the IExplore.exe  
                Program p = new Program();
                // The browser is started only after both registry passes, so the zone settings
                // exist before the page loads.
                p.OpenWithArguments(urlStr);
            }
        } // tail of Main

        /// <summary>
        /// Read the first line from input file.  The line contains the URL string for the User'
        /// app registration
        /// </summary>
        /// <returns></returns>
        static string ReadURLfromFile()
        {

            //Read the User's URL string paste into an input file in the root folder
            string curFolder = Directory.GetCurrentDirectory();
            // The path is resolved against the working directory, which is the executable's folder
            // only when launched from there.
            string filePath = Path.Combine(curFolder, "URLstring.txt");

            string urlStr = "";

            try
            {
                if (File.Exists(filePath))
                {
                    // An empty file makes First throw. The catch below then returns an empty
                    // string, so Main changes nothing.
                    urlStr = File.ReadLines(filePath).First();

                    // A blank first line is still returned empty, so Main skips all registry
                    // writes and the browser launch.
                    if (urlStr.Length < 1)
                    {
                        Console.WriteLine("The URL address is missing from the input file URLstring.txt.");
                        Console.WriteLine("Add a URL string (ex. https://google.com ) to the first line in the text file URLstring.txt.");
                        Console.Read();
                    }
                }
                else
                {
                    Console.WriteLine("Input file URstring.txt is missing.");
                    Console.WriteLine("Create a text file called URLstring.txt and add the URL string to it.");
                    Console.WriteLine("The file must be in the same file path as the executable.");
                    Console.Read();
                }

                return urlStr;

            }
            catch
            {
                Console.WriteLine("File Input error, fix and try again.");
                Console.ReadLine();
                return "";
            }

        }// end of read file

        /// <summary>
        /// Write the Windows Registy entries to register the URL as Trusted Site
        /// This is the base property that is parsed from the URL (first part)
        /// </summary>
        /// <param name="regStringMain"></param>
        public static void ConfigureWindowsRegistry(string regStringMain)
        {

            //Get Windows Registry from Current User and then open the SubKey for Internet Settings
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

            string regString = $@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\msappproxy.net\{regStringMain}";

            // Open the zone map key for the domain, creating it if it does not exist
            RegistryKey regKeySection = key.OpenSubKey(regString, true);
            if (regKeySection == null)
                regKeySection = key.CreateSubKey(regString);

            //Set the zone value only when it is not present yet
            if (regKeySection.GetValue("https") == null)
            {
                // A DWord of 1 under "https" maps this host's https scheme to zone 1. An existing
                // value is never overwritten, so rerunning keeps earlier choices.
                regKeySection.SetValue("https", 1, RegistryValueKind.DWord);
            }

        } // end of Configure Windows Registry

        /// <summary>
        /// Open the URL in Internet Explorer (IExplore.exe)
        /// </summary>
        /// <param name="url"></param>
        private void OpenWithArguments(string url)
        {
            Process.Start("IExplore.exe", url);
        }

        /// <summary>
        /// Open Internet Explorer minimized, then open it again with a fixed address
        /// </summary>
        private void OpenWithStartInfo()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("IExplore.exe");
            startInfo.WindowStyle = ProcessWindowStyle.Minimized;

            Process.Start(startInfo);

            startInfo.Arguments = "remotedesktops.example/";
            Process.Start(startInfo);
        }

        /// <summary>
        /// Populate the other Internet Explorer registry entries. Each registry entry has
        /// a three part configuration.
        /// 1. The registry key path
        /// 2. The registry setting string to be changed
        /// 3. The value to set.
        /// 
        /// ex. For a remote application site
        ///        {
        ///           1004 = 0
        ///           1200 = 0
        ///           1288 = 1
        ///           1803 = 0
        ///           2302 = 0
        ///           2500 = 3
        ///        }
        /// </summary>      
        public static void writeToRegistey()
        {
            string curFolder = Directory.GetCurrentDirectory();
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // The same input file is read again, and Skip(1) drops the URL line handled by Main.
            string filePath = Path.Combine(curFolder, "URLstring.txt");

            //Skip the first line that holds the URL string
            var headerLines = File.ReadLines(filePath).Skip(1);

            foreach (string line in headerLines)
            {
                // Only truly empty lines are skipped. A whitespace-only line is still split and
                // parsed.
                if (line != "") {

                    // Each later line must be "keyPath,valueName,number", with keyPath relative to
                    // HKEY_CURRENT_USER. A line with fewer than three fields or a non-integer
                    // number throws, and nothing here catches it.
                    string[] regTokens = line.Split(',');

                    //Get the Windows Registry from current user, open sub key for Zone mapping domains...
                    string regPath = regTokens[0];    

                    // Open the registry key, creating it if it does not exist
                    RegistryKey regKeySection = key.OpenSubKey(regPath, true);
                    if (regKeySection == null)
                        regKeySection = key.CreateSubKey(regPath);

                    //Set the value to enable IE settings for zone mapping only when it is not present yet
                    if (regKeySection.GetValue(regTokens[1]) == null)
                    {
                        // Values already present are left as they are, so lines for existing
                        // settings only get echoed.
                        regKeySection.SetValue(regTokens[1], int.Parse(regTokens[2]), RegistryValueKind.DWord);
                    }// endif
                    Console.WriteLine(line);
                }//end of check
            } //end of foreach

        } // end of zone mapping section


    }  // tail of class

} // tail of Program
