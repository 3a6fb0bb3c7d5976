/*
 * A WPF window that lists, uploads, downloads, locks, unlocks and deletes XML payloads in named
 * remote repositories over REST, and looks up a transaction's status and history. Every remote
 * action follows the same chain: GetSalt fetches the user's salt, HashPassword hashes the password
 * with it, a POST to user/login returns an access_token, and that token goes in an access_token
 * header on the following payload or transaction calls. No token is kept between actions, so each
 * button press or selection change logs in again from the user name and password boxes. Outcomes
 * go to tbMessageLine, the result and history grids, or the transaction detail boxes.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;
using RestSharp;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.IO;
using System.Windows.Controls.Primitives;

namespace Web_Service_Toolbox
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs before any REST call, so the protocol setting below is in place for every request
        /// this window makes.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // ServicePointManager applies to the whole process, and the four flags are combined
            // with bitwise OR, so HTTPS connections may agree on any one of them with the server.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3
                                                            | System.Net.SecurityProtocolType.Tls
                                                            | System.Net.SecurityProtocolType.Tls11
                                                            | System.Net.SecurityProtocolType.Tls12;
            // Setting IsChecked from false to true raises the toggle's Checked event, so the
            // window opens with the folder-items choice selected.
            btnFolderItems.IsChecked = true;
        }

        /* ---------------------------------------------------------------------------------
        ' Procedure:     getHost
        ' Description:   Returns host for APEX Public Server.
        ' -------------------------------------------------------------------------------*/
        public static string getHost()
        {
            return "records-gateway.example";
        }

        /* ---------------------------------------------------------------------------------
        ' Procedure:      getBase64Hash
        ' Description:    Returns the Base64 converted SHA384 Hash of a base64 source
        '                 sring
        ' -------------------------------------------------------------------------------*/
        public static string getBase64Hash(string strB64Source)
        {
            // The Base64 text is hashed as its UTF-8 characters, not decoded back to bytes first,
            // so any change to line breaks or spacing inside it changes the result.
            Encoding e = Encoding.UTF8;
            byte[] myByte = e.GetBytes(strB64Source);
            System.Security.Cryptography.SHA384 sha384 = System.Security.Cryptography.SHA384.Create();
            // SHA-384 yields 48 bytes; 48 is a multiple of 3, so the Base64 form is exactly 64
            // characters with no "=" padding.
            byte[] hashSource = sha384.ComputeHash(myByte);
            string base64Hash = Convert.ToBase64String(hashSource, 0, hashSource.Length);

            return base64Hash;
        }

        /* ---------------------------------------------------------------------------------
        ' Procedure:     GetSalt
        ' Description:   Returns the login salt for a specified user name.
        ' -------------------------------------------------------------------------------*/
        public static string GetSalt(string srcUserName)
        {
            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;
            // Stays null unless the salt call succeeds, and the caller then hashes with a null
            // salt, which concatenation treats as an empty string.
            string returnValue = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/" + srcUserName + "/salt";

            // Call public server to get login salt for specified user name
            client = new RestSharp.RestClient(endpoint);
            // The user name is placed in the URL path as typed, e.g. user name abc gives
            // .../user/abc/salt.
            request = new RestSharp.RestRequest(Method.GET);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");

            // Get APEX response
            restResponse = client.Execute(request);
            // In RestSharp, IsSuccessful needs both a completed transfer and a 2xx status, so a
            // connection failure and an error status both return null here.
            if (restResponse.IsSuccessful)
            {
                // Without a target type, DeserializeObject gives a JSON token tree, and the
                // dynamic access below reads the salt member by name.
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                returnValue = parseObj.salt;
            }

            return returnValue;
        }

        /* ---------------------------------------------------------------------------------
        ' Procedure:      HashPassword
        ' Description:    Returns the Hashed Password given a specified Salt and Password
        '                 strings
        ' -------------------------------------------------------------------------------*/
        public static string HashPassword(string srcPassword,
                                           string srcSalt)
        {
            // Password first, salt second: password "pw" with salt "s1" hashes the text "pws1".
            String passwordSalted = srcPassword + srcSalt;
            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            // The UTF-8 bytes are hashed with SHA-256; the 32-byte digest becomes 44 Base64
            // characters ending in one "=" pad. This string, not the typed password, is what every
            // login body carries.
            return Convert.ToBase64String(sha256.ComputeHash(encoding.GetBytes(passwordSalted)));
        }

        ////!
        //! Function:     getErrorMessage
        //! Description:  Returns the Exception message, or the whole JSON body, of a failed APEX
        //!               response; the call's status when the body holds no such JSON.
        ////!
        private static string getErrorMessage(RestSharp.IRestResponse restResponse,
                                              bool bExceptionMessage)
        {
            // Login failures pass false and show the whole JSON body; failures after a successful
            // login pass true and show only the Exception.Message member of the body.
            try
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                // An empty or non-JSON body deserializes to null or throws, and the dynamic member
                // access or ToString on it then fails, so such cases all end in the catch below.
                return bExceptionMessage ? parseObj.Exception.Message : parseObj.ToString();
            }
            catch (Exception)
            {
                // ErrorMessage is filled when the request did not complete, such as a connection
                // failure; otherwise the HTTP status text is shown, e.g. "Web service call failed.
                // (Not Found)".
                return "Web service call failed. (" + (restResponse.ErrorMessage ?? restResponse.StatusDescription) + ")";
            }
        }

        ////!
        //! Function:     btnBrowseLocalFolders_Click
        //! Description:  Displays Browse For Folder panel.
        ////!
        private void btnBrowseLocalFolders_Click(object sender,
                                                 RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderDlg = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = folderDlg.ShowDialog();
            // The path is read whichever button closed the dialog, but only OK copies it into
            // tbLocalFolderName; Cancel keeps the folder chosen before.
            string folderName = folderDlg.SelectedPath;
            if (result == System.Windows.Forms.DialogResult.OK)
                tbLocalFolderName.Text = folderName;
        }

        ////!
        //! Function:     getFolderFileDetails
        //! Description:  Shows remote file details present in specified remote repository.
        ////!
        private void getFolderFileDetails(string strFolderName)
        {
            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            // The salt has to be fetched before hashing, because the login checks the salted hash
            // and the typed password is never sent.
            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            // The verbatim pieces hold a real line break and tab, so the finished body has the
            // form {"user_name" : "...", "password" : "..."} across three lines, with the user
            // name and hash spliced in as they are.
            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            // With ParameterType.RequestBody the JSON string is sent as the raw request body.
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            // If login fails, the listing is never requested, the grid keeps its old rows and the
            // full error body is shown at the end of the method.
            if (restResponse.IsSuccessful)
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                // The token lives only in this local, so it serves this one listing and is gone
                // when the method returns.
                string token = parseObj.access_token;

                endpoint = null;
                client = null;
                request = null;
                restResponse = null;

                // The selected folder name is the last path segment, e.g. a folder named Inbox
                // gives .../payloads/Inbox.
                endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strFolderName;
                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.GET);
                request.AddHeader("Cache-Control", "no-cache");
                // The token goes in a custom access_token header, not Authorization; no
                // Content-Type is set because this GET carries no body.
                request.AddHeader("access_token", token);

                restResponse = client.Execute(request);
                if (restResponse.IsSuccessful)
                {
                    // The body has to be an object whose result member is an array; each element
                    // supplies created, file_name, lock_status and modified.
                    JObject jsonObj = JObject.Parse(restResponse.Content);
                    JArray jsonData = (JArray)jsonObj["result"];

                    // Old cells and row definitions are removed before rebuilding, so a new
                    // listing never mixes with the last; one RowDefinition is put back for the
                    // header row.
                    resultGrid.Children.Clear();
                    resultGrid.RowDefinitions.Clear();
                    resultGrid.RowDefinitions.Add(new RowDefinition());

                    // An empty array leaves the grid blank with just a message; no header row is
                    // drawn in that case.
                    if (jsonData.Count == 0)
                    {
                        tbMessageLine.Text = "*** No Transactions Found In The Selected Reposository ***";
                    }
                    else
                    {
                        // Each column array has one extra slot because index 0 is the header; 3
                        // results give arrays of 4 TextBlocks for rows 0 to 3.
                        TextBlock[] col0 = new TextBlock[jsonData.Count + 1];
                        TextBlock[] col1 = new TextBlock[jsonData.Count + 1];
                        TextBlock[] col2 = new TextBlock[jsonData.Count + 1];
                        TextBlock[] col3 = new TextBlock[jsonData.Count + 1];

                        col0[0] = new TextBlock();
                        // Padding of 0 left, 5 top, 25 right and 5 bottom spaces the columns
                        // apart; every cell in both grids uses the same value.
                        col0[0].Padding = new Thickness(0, 5, 25, 5);
                        col0[0].Text = "Created";
                        Grid.SetRow(col0[0], 0);
                        Grid.SetColumn(col0[0], 0);
                        resultGrid.Children.Add(col0[0]);

                        col1[0] = new TextBlock();
                        col1[0].Padding = new Thickness(0, 5, 25, 5);
                        col1[0].Text = "File Name";
                        Grid.SetRow(col1[0], 0);
                        Grid.SetColumn(col1[0], 1);
                        resultGrid.Children.Add(col1[0]);

                        col2[0] = new TextBlock();
                        col2[0].Padding = new Thickness(0, 5, 25, 5);
                        col2[0].Text = "Lock Status";
                        Grid.SetRow(col2[0], 0);
                        Grid.SetColumn(col2[0], 2);
                        resultGrid.Children.Add(col2[0]);

                        col3[0] = new TextBlock();
                        col3[0].Padding = new Thickness(0, 5, 25, 5);
                        col3[0].Text = "Modified Date";
                        Grid.SetRow(col3[0], 0);
                        Grid.SetColumn(col3[0], 3);
                        resultGrid.Children.Add(col3[0]);

                        // Grid row i shows JSON element i - 1 because row 0 is the header; each
                        // pass adds its own RowDefinition, so 3 results end with 4 rows.
                        for (int i = 1; i <= jsonData.Count; i++)
                        {
                            resultGrid.RowDefinitions.Add(new RowDefinition());

                            col0[i] = new TextBlock();
                            col0[i].Padding = new Thickness(0, 5, 25, 5);
                            col0[i].Text = (string)jsonData[i - 1]["created"];
                            Grid.SetRow(col0[i], i);
                            Grid.SetColumn(col0[i], 0);
                            resultGrid.Children.Add(col0[i]);

                            col1[i] = new TextBlock();
                            col1[i].Padding = new Thickness(0, 5, 25, 5);
                            col1[i].Text = (string)jsonData[i - 1]["file_name"];
                            Grid.SetRow(col1[i], i);
                            Grid.SetColumn(col1[i], 1);
                            resultGrid.Children.Add(col1[i]);

                            col2[i] = new TextBlock();
                            col2[i].Padding = new Thickness(0, 5, 25, 5);
                            col2[i].Text = (string)jsonData[i - 1]["lock_status"];
                            Grid.SetRow(col2[i], i);
                            Grid.SetColumn(col2[i], 2);
                            resultGrid.Children.Add(col2[i]);

                            col3[i] = new TextBlock();
                            col3[i].Padding = new Thickness(0, 5, 25, 5);
                            col3[i].Text = (string)jsonData[i - 1]["modified"];
                            Grid.SetRow(col3[i], i);
                            Grid.SetColumn(col3[i], 3);
                            resultGrid.Children.Add(col3[i]);
                        }
                    }
                }
                else
                {
                    // After a successful login, an error body is reduced to its Exception.Message
                    // text.
                    string errorMessage = getErrorMessage(restResponse, true);
                    tbMessageLine.Text = errorMessage;
                }

            }
            else
            {
                // Here the whole login error JSON is shown, or the call's status if the body is
                // not JSON.
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }
        }


        ////!
        //! Function:     getRepositoryFileNames
        //! Description:  Returns an array file names present in a specified repository.
        ////!
        private string[] getRepositoryFileNames(string strRepositoryName)
        {
           RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;
            // Stays null on any failure, which callers read as nothing to list or fetch; a
            // successful empty listing gives an empty array instead.
            string[] arryReturnValue = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            if (restResponse.IsSuccessful)
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                string token = parseObj.access_token;

                endpoint = null;
                client = null;
                request = null;
                restResponse = null;

                // Same listing call as getFolderFileDetails; only the file names are kept, in the
                // order the server returns them.
                endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strRepositoryName;
                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.GET);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", token);

                restResponse = client.Execute(request);
                if (restResponse.IsSuccessful)
                {
                    JObject jsonObj = JObject.Parse(restResponse.Content);
                    JArray jsonData = (JArray)jsonObj["result"];

                    // One slot per result element, so a listing of 0 files gives a 0-length array,
                    // not null.
                    arryReturnValue = new string[jsonData.Count];

                    for (int i = 0; i < jsonData.Count; i++)
                    {
                        arryReturnValue[i] = (string)jsonData[i]["file_name"];
                    }
                }
                else
                {
                    string errorMessage = getErrorMessage(restResponse, true);
                    tbMessageLine.Text = errorMessage;
                }
            }
            else
            {
                // Callers see null and tbMessageLine holds the reason, so they need not show
                // anything more.
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }
            
            return arryReturnValue;
        }

        /// <summary>
        /// Logs in, then sends PATCH payloads/{repository}/{file}?operation={action}; returns true
        /// only when that PATCH succeeds. Callers in this class pass only "lock" or "unlock", and
        /// the messages name only those two actions.
        /// </summary>
        private bool LockUnlockRemoteFile(string strRepositoryType,
                                         string strFileName,
                                         string strAction)
        {
            bool bRetValue = false;


            // Provide User Feedback
            if (strAction == "lock")
            {
                tbMessageLine.Text = "Locking remote file " + strFileName;
            }
            else if (strAction == "unlock")
            {
                tbMessageLine.Text = "Unlocking remote file " + strFileName;
            }
            else
            {
                tbMessageLine.Text = "";
            }


            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            // Each lock or unlock logs in anew, so this step alone costs 3 requests per file:
            // salt, login and PATCH.
            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            if (restResponse.IsSuccessful)
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                string token = parseObj.access_token;

                endpoint = null;
                client = null;
                request = null;
                restResponse = null;

                // The action text goes into the query as given; any other text would still be
                // sent, with a blank message line.
                endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strRepositoryType + "/" + strFileName + "?operation=" + strAction;
                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.PATCH);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", token);

                restResponse = client.Execute(request);
                // The message names the action only for "lock" and "unlock"; the return value does
                // not depend on the action text.
                if (restResponse.IsSuccessful)
                {
                        if (strAction == "lock")
                        {
                            tbMessageLine.Text = "Remote file " + strFileName + " successfully locked.";
                        }
                        else if (strAction == "unlock")
                        {
                            tbMessageLine.Text = "Remote file " + strFileName + " successfully unlocked.";
                        }
                        else
                        {
                            tbMessageLine.Text = "";
                        }
                        // True is set only here, after the PATCH succeeded; every other path
                        // returns false.
                        bRetValue = true;
                 }
                    else
                    {
                        string errorMessage = getErrorMessage(restResponse, true);
                        tbMessageLine.Clear();
                        tbMessageLine.Text = errorMessage;
                    }

            }
            else
            {
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }



            return bRetValue;
        }

        /// <summary>
        /// Logs in, fetches payloads/{repository}/{file} and writes it as {folder}\{file}; it
        /// returns true only after the file is saved, which is what lets btnRetrieve go on to
        /// delete the remote copy.
        /// </summary>
        private bool DownloadRemoteFile(string strRepositoryType,
                                       string strFileName,
                                       string strLocalFolder)
        {


            // Clear message line
            tbMessageLine.Text = "";

            bool bRetValue = false;

            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            if (restResponse.IsSuccessful)
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                string token = parseObj.access_token;

                endpoint = null;
                client = null;
                request = null;
                restResponse = null;

                endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strRepositoryType + "/" + strFileName;
                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.GET);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", token);
                // This Content-Type header is added to a GET that carries no body.
                request.AddHeader("Content-Type", "text/plain");

                restResponse = client.Execute(request);
                if (restResponse.IsSuccessful)
                {
                    // The remote name is joined to the folder with a backslash, e.g. C:\Out with
                    // a.xml gives C:\Out\a.xml.
                    string destPath = strLocalFolder + "\\" + strFileName;
                    // A name that resolves outside the folder, e.g. ..\b.xml giving C:\b.xml, is
                    // refused before anything is parsed or written, and false is returned so
                    // btnRetrieve does not delete it.
                    if (!IsPathInsideFolder(strLocalFolder, destPath))
                    {
                        tbMessageLine.Text = "Remote file name " + strFileName + " does not resolve to a path inside the local folder.";
                        return bRetValue;
                    }
                    // The body text is turned back into UTF-8 bytes and parsed as XML, so a body
                    // that is not well-formed XML throws from Load.
                    XmlReader xmlReader = XmlReader.Create(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(restResponse.Content)));
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlReader);
                    // Save writes the parsed document anew and replaces any file already at that
                    // path, so the saved layout can differ from the response text.
                    xmlDoc.Save(destPath);
                    bRetValue = true;
                }
                else
                {
                    string errorMessage = getErrorMessage(restResponse, true);
                    tbMessageLine.Text = errorMessage;
                }
            }
            else
            {
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }

            return bRetValue;
        }

        /// <summary>
        /// Both paths are made absolute, which also resolves "." and ".." segments, then compared
        /// as a prefix ignoring case, as Windows paths are case-insensitive.
        /// </summary>
        private static bool IsPathInsideFolder(string strFolder,
                                               string strPath)
        {
            // The trailing backslash keeps a sibling folder from matching: C:\Out\ is not a prefix
            // of C:\Outer\x.xml, though C:\Out alone would be.
            string basePath = Path.GetFullPath(strFolder + "\\");
            string fullPath = Path.GetFullPath(strPath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uploads one local XML file: after login, a POST to payloads/{repository} returns a
        /// transaction ID in result, then a PATCH on that ID with operation=finalize completes it.
        /// True only when the finalize call succeeds.
        /// </summary>
        private bool SendFile(string strRepositoryType,
                             string strFileName)
        {
            tbMessageLine.Text = "";

            bool bRetValue = false;

            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            if (restResponse.IsSuccessful)
            {
                // Shown only once login works; a later error or the success message replaces it.
                tbMessageLine.Text = "Sending XML file " + strFileName;

                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                string token = parseObj.access_token;

                // strFileName is the full path from Directory.GetFiles; the file has to parse as
                // XML, and one that does not makes Load throw.
                FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
                XmlDocument sendingDoc = new XmlDocument();
                // With no resolver, external DTDs or entities named in the file are not fetched
                // while loading.
                sendingDoc.XmlResolver = null;
                // The using block closes the file as soon as it is parsed, before any upload
                // starts.
                using (fs)
                {
                    sendingDoc.Load(fs);
                }

                endpoint = null;
                client = null;
                request = null;
                restResponse = null;

                endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strRepositoryType;
                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.POST);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", token);
                request.AddHeader("content-type", "text/plain");
                
                // The document's markup from InnerXml is the entire request body, sent as
                // text/plain.
                request.AddParameter("undefined", sendingDoc.InnerXml, ParameterType.RequestBody);

                // Get APEX response
                restResponse = client.Execute(request);
                if (restResponse.IsSuccessful)
                {
                        dynamic parseObj2 = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                        // result carries the new transaction's ID, which the finalize call needs
                        // in its path.
                        string tranID = parseObj2.result;
                        string update = "finalize";

                        endpoint = null;
                        client = null;
                        request = null;
                        restResponse = null;

                        // E.g. repository X with ID 42 gives payloads/X/42?operation=finalize. If
                        // this call fails after the POST succeeded, the method returns false and
                        // does not finalize the upload.
                        endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strRepositoryType + "/" + tranID + "?operation=" + update;
                        client = new RestSharp.RestClient(endpoint);
                        request = new RestSharp.RestRequest(Method.PATCH);
                        request.AddHeader("Cache-Control", "no-cache");
                        request.AddHeader("access_token", token);

                        // Get APEX response
                        restResponse = client.Execute(request);
                        // Only this success marks the file as sent; the POST on its own is not
                        // enough.
                        if (restResponse.IsSuccessful)
                        {
                            tbMessageLine.Text = "XML file " + strFileName + " successfully sent.";
                            bRetValue = true;
                        }
                        else
                        {
                            string errorMessage = getErrorMessage(restResponse, true);
                            tbMessageLine.Text = errorMessage;
                        }
                }
                else
                {
                    string errorMessage = getErrorMessage(restResponse, true);
                    tbMessageLine.Text = errorMessage;
                }
            }
            else
            {
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }

            return bRetValue;
        }


        /// <summary>
        /// Logs in, then sends DELETE payloads/{repository}/{file}; returns true only when the
        /// DELETE succeeds.
        /// </summary>
        private bool DeleteRemoteFile(string strRepositoryType,
                              string strFileName)
        {
            tbMessageLine.Text = "Deleting remote file " + strFileName;

            bool bRetValue = false;

            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            if (restResponse.IsSuccessful)
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                string token = parseObj.access_token;

                endpoint = null;
                client = null;
                request = null;
                restResponse = null;

                endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/payloads/" + strRepositoryType + "/" + strFileName;
                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.DELETE);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", token);

                // Get APEX response
                restResponse = client.Execute(request);
                // This success text replaces the "Deleting remote file" line set at the start.
                if (restResponse.IsSuccessful)
                {

                    tbMessageLine.Text = "Remote file " + strFileName + " successfully retrieved. Remote file deleted.";
                    bRetValue = true;
                }
                else
                {
                    string errorMessage = getErrorMessage(restResponse, true);
                    tbMessageLine.Text = errorMessage;
                }
            }
            else
            {
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }


            return bRetValue;
        }

        /// <summary>
        /// Each of the four view toggles shows its own panel and hides the other three, so one
        /// panel is visible after any of them runs.
        /// </summary>
        private void btnFolderItems_Checked(object sender,
                                            RoutedEventArgs e)
        {
            tbMessageLine.Text = "";

            spSendRetrieve.Visibility = Visibility.Hidden;
            spLockUnlock.Visibility = Visibility.Hidden;
            spFolderItems.Visibility = Visibility.Visible;
            spCheckStatus.Visibility = Visibility.Hidden;
        }

        private void btnSendRetrieve_Checked(object sender,
                                             RoutedEventArgs e)
        {
            tbMessageLine.Text = "";

            spFolderItems.Visibility = Visibility.Hidden;
            spLockUnlock.Visibility = Visibility.Hidden;
            spSendRetrieve.Visibility = Visibility.Visible;
            spCheckStatus.Visibility = Visibility.Hidden;
        }

        private void btnLockUnlock_Checked(object sender,
                                           RoutedEventArgs e)
        {
            tbMessageLine.Text = "";

            spFolderItems.Visibility = Visibility.Hidden;
            spSendRetrieve.Visibility = Visibility.Hidden;
            spLockUnlock.Visibility = Visibility.Visible;
            spCheckStatus.Visibility = Visibility.Hidden;
        }

        private void btnCheckStatus_Checked(object sender,
                                            RoutedEventArgs e)
        {
            // Unlike the other toggles, this one clears old transaction details and history
            // through ResetTransactionPanels, which also blanks the message line.
            ResetTransactionPanels();

            spFolderItems.Visibility = Visibility.Hidden;
            spSendRetrieve.Visibility = Visibility.Hidden;
            spLockUnlock.Visibility = Visibility.Hidden;
            spCheckStatus.Visibility = Visibility.Visible;
        }

        private void cbFolderName_SelectionChanged(object sender,
                                            SelectionChangedEventArgs e)
        {
            tbMessageLine.Text = "";

            // The folder name is the Content of the chosen ComboBoxItem; "as string" gives null
            // when that Content is not a string.
            string selectedFolderName = ((sender as ComboBox).SelectedItem as ComboBoxItem).Content as string;
            // Each selection change runs a fresh login and listing, three requests in all: salt,
            // login and list.
            getFolderFileDetails(selectedFolderName);
        }

        private void cbRepositoryName_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            tbMessageLine.Text = "";

            string strSelectedRepository = ((sender as ComboBox).SelectedItem as ComboBoxItem).Content as string;

            // Fills cbFileNames, the list that btnLock, btnUnlock and btnDelete read their file
            // from.
            string[] arryRemoteFiles = getRepositoryFileNames(strSelectedRepository);
            // On failure null comes back and the previous list stays; on success the list is
            // replaced, even by an empty one.
            if (arryRemoteFiles != null)
            {
                cbFileNames.Items.Clear();
                for (int i = 0; i < arryRemoteFiles.Length; i++)
                {
                    cbFileNames.Items.Add(arryRemoteFiles[i]);
                }
            }
        }

        /// <summary>
        /// Any edit to the primary reference clears the shown transaction, so details never stay on
        /// screen for a reference the box no longer holds.
        /// </summary>
        private void tbPrimaryReference_TextChanged(object sender,
                                                    TextChangedEventArgs e)
        {
            ResetTransactionPanels();
        }

        /// <summary>
        /// Toggling history clears results, because which panels are shown depends on this box at
        /// the time of the last lookup.
        /// </summary>
        private void chkTransactionHistory_Click(object sender,
                                                RoutedEventArgs e)
        {
            ResetTransactionPanels();
        }


        private void btnSend_Click(object sender,
                                   RoutedEventArgs e)
        {
            // Directory.Exists returns false for an empty or missing path, so this one test covers
            // both a blank box and a folder that no longer exists.
            if (cbRepository.SelectedItem == null || !Directory.Exists(tbLocalFolderName.Text))
            {
                tbMessageLine.Text = "Missing required entries. (Repository or Local Folder)";
                return;
            }

            string strRepository = (cbRepository.SelectedItem as ComboBoxItem).Content as string;
            string strLocalFileFolder = tbLocalFolderName.Text;

            // GetFiles returns every file directly in the folder, of any extension and without
            // subfolders, as full paths.
            string[] arryLocalFiles = Directory.GetFiles(strLocalFileFolder);

            if (arryLocalFiles != null)
            {
                // Files are sent one after another, each with its own login; 2 files make 2 × 4 =
                // 8 requests. Each SendFile rewrites tbMessageLine, so after the loop it shows
                // only the last file's outcome.
                for (int i = 0; i < arryLocalFiles.Length; i++)
                {
                    bool success = SendFile(strRepository, arryLocalFiles[i]);
                }
            }
        }

        private void btnRetrieve_Click(object sender,
                                       RoutedEventArgs e)
        {
            bool success;

            if (cbRepository.SelectedItem == null || !Directory.Exists(tbLocalFolderName.Text))
            {
                tbMessageLine.Text = "Missing required entries. (Repository or Local Folder)";
                return;
            }

            string strLocalFileFolder = tbLocalFolderName.Text;

            // The repository here comes from cbRepository, the send-and-retrieve choice, not from
            // cbRepositoryName used by the lock view.
            string strRepository = (cbRepository.SelectedItem as ComboBoxItem).Content as string;
            string[] arryRemoteFiles = getRepositoryFileNames(strRepository);

            if (arryRemoteFiles != null)
            {
                for (int i = 0; i < arryRemoteFiles.Length; i++)
                {
                    // For each remote file: lock, download, then delete. The download runs
                    // whatever the lock returned, since success is reassigned; with 2 files and
                    // all steps working that is 2 × 9 = 18 requests.
                    success = LockUnlockRemoteFile(strRepository, arryRemoteFiles[i], "lock");
                    success = DownloadRemoteFile(strRepository, arryRemoteFiles[i], strLocalFileFolder);
                    // Only a saved file leads to delete, so a file that failed to download or was
                    // refused by the folder check stays on the server.
                    if (success)
                        success = DeleteRemoteFile(strRepository, arryRemoteFiles[i]);
                }
            }
        }

        private void btnLock_Click(object sender,
                                   RoutedEventArgs e)
        {
            // Only the file choice is tested; the repository comes from cbRepositoryName, whose
            // selection filled cbFileNames.
            if (cbFileNames.SelectedItem == null)
            {
                tbMessageLine.Text = "Missing required entries. (Repository or File Name)";
                return;
            }

            string strRepository = (cbRepositoryName.SelectedItem as ComboBoxItem).Content as string;

            // Items were added as plain strings, so ToString gives the file name itself.
            string strFileName = cbFileNames.SelectedItem.ToString();

            bool success = LockUnlockRemoteFile(strRepository, strFileName, "lock");
        }

        private void btnUnlock_Click(object sender,
                                     RoutedEventArgs e)
        {
            if (cbFileNames.SelectedItem == null)
            {
                tbMessageLine.Text = "Missing required entries. (Repository or File Name)";
                return;
            }

            // Same repository and file lookup as btnLock, with the unlock action.
            string strRepository = (cbRepositoryName.SelectedItem as ComboBoxItem).Content as string;

            string strFileName = cbFileNames.SelectedItem.ToString();

            bool success = LockUnlockRemoteFile(strRepository, strFileName, "unlock");
        }

        private void btnDelete_Click(object sender,
                                     RoutedEventArgs e)
        {
            if (cbFileNames.SelectedItem == null)
            {
                tbMessageLine.Text = "Missing required entries. (Repository or File Name)";
                return;
            }

            string strRepository = (cbRepositoryName.SelectedItem as ComboBoxItem).Content as string;

            string strFileName = cbFileNames.SelectedItem.ToString();

            // The file is locked before the DELETE, as in btnRetrieve; the delete is sent whatever
            // the lock returned.
            bool success = LockUnlockRemoteFile(strRepository, strFileName, "lock");

            success = DeleteRemoteFile(strRepository, strFileName);
        }


        /// <summary>
        /// Looks up one transaction by submitter ID and primary reference and fills the detail
        /// boxes, plus the history grid when chkTransactionHistory is checked.
        /// </summary>
        private void btnGetStatus_Click(object sender,
                                        RoutedEventArgs e)
        {
            RestSharp.RestClient client = null;
            RestSharp.RestRequest request = null;
            RestSharp.IRestResponse restResponse = null;

            // Clearing first hides both panels, so they reappear only if this lookup succeeds.
            ResetTransactionPanels();

            // Base endpoint URI
            string endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/user/login";

            string strSalt = GetSalt(tbUserName.Text);
            string passw = tbPassword.Password.ToString();
            string hashedPassword = HashPassword(passw, strSalt);

            // Request Body Template
            String bodyObjStr;

            bodyObjStr = @"{
	""user_name"" : """;
            bodyObjStr += tbUserName.Text;
            bodyObjStr += @""",
	""password"" : """;
            bodyObjStr += hashedPassword;
            bodyObjStr += "\"\n}";

            // Login to APEX Public Server
            client = new RestSharp.RestClient(endpoint);
            request = new RestSharp.RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", bodyObjStr, ParameterType.RequestBody);

            // Get APEX response
            restResponse = client.Execute(request);
            if (restResponse.IsSuccessful)
            {
                dynamic parseObj = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                string token = parseObj.access_token;

                if (chkTransactionHistory.IsChecked == true)
                {
                    // Both values are escaped with Uri.EscapeDataString, so a value such as A&B
                    // becomes A%26B and stays inside its own parameter.
                    endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/transaction?submitter_id=" + Uri.EscapeDataString(tbSubmitterID.Text)
                    + "&primary_reference=" + Uri.EscapeDataString(tbPrimaryReference.Text) + "&include_history=true";

                }
                else
                {
                    endpoint = "https://" + getHost() + "/APEX/Service/APEXPublicServer.svc/transaction?submitter_id=" + Uri.EscapeDataString(tbSubmitterID.Text)
                    + "&primary_reference=" + Uri.EscapeDataString(tbPrimaryReference.Text) + "&include_history=false";
                }

                client = new RestSharp.RestClient(endpoint);
                request = new RestSharp.RestRequest(Method.GET);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("access_token", token);

                // Get APEX response
                restResponse = client.Execute(request);
                if (restResponse.IsSuccessful)
                {
                    // The checkbox is read again here: the details panel is shown on every
                    // success, the history panel only when history was asked for.
                    if (chkTransactionHistory.IsChecked == true)
                    {
                        panelTranDetails.Visibility = Visibility.Visible;
                        panelTranHistory.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        panelTranDetails.Visibility = Visibility.Visible;
                        panelTranHistory.Visibility = Visibility.Hidden;
                    }

                    // Each detail box takes the member of the same upper-case name under result,
                    // assigned to Text through a dynamic conversion to string.
                    dynamic parseResult = Newtonsoft.Json.JsonConvert.DeserializeObject(restResponse.Content);
                    tbTransactionID.Text = parseResult.result.TRANSACTION_ID;
                    tbPrimaryRef.Text = parseResult.result.PRIMARY_REFERENCE;
                    tbSecondaryRef.Text = parseResult.result.SECONDARY_REFERENCE;
                    tbCountyName.Text = parseResult.result.COUNTY_NAME;
                    tbSubID.Text = parseResult.result.SUBMITTER_ID;
                    tbAgentID.Text = parseResult.result.AGENT_ID;
                    tbCreatorUserName.Text = parseResult.result.CREATOR_USER_NAME;
                    tbDateCreated.Text = parseResult.result.CREATED;
                    tbLastModified.Text = parseResult.result.LAST_MODIFIED;
                    tbStatusID.Text = parseResult.result.TRANSACTION_STATUS_ID;
                    tbStatusName.Text = parseResult.result.TRANSACTION_STATUS;

                    if (chkTransactionHistory.IsChecked == true)
                    {
                        // The body is parsed a second time as a JObject so
                        // result.TRANSACTION_STATUS_HISTORY can be cast to an array.
                        JObject jsonObj = JObject.Parse(restResponse.Content);
                        JArray jsonData = (JArray)jsonObj["result"]["TRANSACTION_STATUS_HISTORY"];

                        historyGrid.Children.Clear();
                        historyGrid.RowDefinitions.Clear();
                        historyGrid.RowDefinitions.Add(new RowDefinition());

                        // An empty history leaves the grid blank with a message, while the detail
                        // boxes above keep their values.
                        if (jsonData.Count == 0)
                        {
                            tbMessageLine.Text = "*** No Transaction History Available ***";
                        }
                        else
                        {
                            // Same layout as the folder grid but three columns, code, status and
                            // timestamp, with index 0 as the header.
                            TextBlock[] col0 = new TextBlock[jsonData.Count + 1];
                            TextBlock[] col1 = new TextBlock[jsonData.Count + 1];
                            TextBlock[] col2 = new TextBlock[jsonData.Count + 1];

                            col0[0] = new TextBlock();
                            col0[0].Padding = new Thickness(0, 5, 25, 5);
                            col0[0].Text = "Code";
                            Grid.SetRow(col0[0], 0);
                            Grid.SetColumn(col0[0], 0);
                            historyGrid.Children.Add(col0[0]);

                            col1[0] = new TextBlock();
                            col1[0].Padding = new Thickness(0, 5, 25, 5);
                            col1[0].Text = "Status";
                            Grid.SetRow(col1[0], 0);
                            Grid.SetColumn(col1[0], 1);
                            historyGrid.Children.Add(col1[0]);

                            col2[0] = new TextBlock();
                            col2[0].Padding = new Thickness(0, 5, 25, 5);
                            col2[0].Text = "Timestamp";
                            Grid.SetRow(col2[0], 0);
                            Grid.SetColumn(col2[0], 2);
                            historyGrid.Children.Add(col2[0]);

                            // Grid row i holds history entry i - 1; 2 entries give rows 0 to 2 and
                            // 3 RowDefinitions.
                            for (int i = 1; i <= jsonData.Count; i++)
                            {
                                historyGrid.RowDefinitions.Add(new RowDefinition());

                                col0[i] = new TextBlock();
                                col0[i].Padding = new Thickness(0, 5, 25, 5);
                                col0[i].Text = (string)jsonData[i - 1]["TRANSACTION_STATUS_ID"];
                                Grid.SetRow(col0[i], i);
                                Grid.SetColumn(col0[i], 0);
                                historyGrid.Children.Add(col0[i]);

                                col1[i] = new TextBlock();
                                col1[i].Padding = new Thickness(0, 5, 25, 5);
                                col1[i].Text = (string)jsonData[i - 1]["TRANSACTION_STATUS"];
                                Grid.SetRow(col1[i], i);
                                Grid.SetColumn(col1[i], 1);
                                historyGrid.Children.Add(col1[i]);

                                col2[i] = new TextBlock();
                                col2[i].Padding = new Thickness(0, 5, 25, 5);
                                col2[i].Text = (string)jsonData[i - 1]["TIMESTAMP"];
                                Grid.SetRow(col2[i], i);
                                Grid.SetColumn(col2[i], 2);
                                historyGrid.Children.Add(col2[i]);
                            }
                        }
                    }
                }
                else
                {
                    string errorMessage = getErrorMessage(restResponse, true);
                    tbMessageLine.Text = errorMessage;
                }
            }
            else
            {
                tbMessageLine.Text = getErrorMessage(restResponse, false);
            }
        }


        /// <summary>
        /// Empties every transaction detail box, removes history rows and hides both result panels;
        /// it also clears tbMessageLine, so each caller drops the last message too.
        /// </summary>
        private void ResetTransactionPanels()
        {
            tbMessageLine.Text = "";
            tbTransactionID.Text = "";
            tbPrimaryRef.Text = "";
            tbSecondaryRef.Text = "";
            tbCountyName.Text = "";
            tbSubID.Text = "";
            tbAgentID.Text = "";
            tbCreatorUserName.Text = "";
            tbDateCreated.Text = "";
            tbLastModified.Text = "";
            tbStatusID.Text = "";
            tbStatusName.Text = "";
            // Rows and their definitions are both removed, so the next history starts again from
            // row 0.
            historyGrid.Children.Clear();
            historyGrid.RowDefinitions.Clear();
            panelTranDetails.Visibility = Visibility.Hidden;
            panelTranHistory.Visibility = Visibility.Hidden;
        }
    }
}
