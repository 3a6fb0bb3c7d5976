/*
 * Lets a user pick an XML package file, read its submitter and transaction details into the form,
 * compute a SHA-384 checksum of one embedded document, and then store or validate that checksum
 * through a JSON web service. Browsing loads the file and fills the type, submitter, reference and
 * document count boxes that the calculate step then reads, so browse normally runs before
 * calculate. Store and validate both run the same chain: fetch the user's salt, hash the password
 * with it, log in for an access token, then post the checksum with that token in a header. The
 * store step fills the checksum key box that validate needs, and outcomes are shown in the message
 * line or the validation result box.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using RestSharp;
using Newtonsoft.Json;
using Microsoft.Win32;


namespace ChecksumTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Sets TLS 1.2 as the process-wide protocol for HTTPS connections made through the
            // framework's web request stack, before any web service call is made from this window.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Finds the embedded document chosen by the 1-based Doc Seq# and writes its checksum to
        /// the checksum box. The four required boxes are checked first. A non-numeric Doc Seq# or
        /// Total Docs ends the method with no message. A number outside 1..Total Docs gives the
        /// invalid message. Example: Doc Seq# 2 with Total Docs 3 passes, and the second
        /// EMBEDDED_FILE node in document order is hashed.
        /// </summary>
        private void btnCalculate_Click(object sender, RoutedEventArgs e)
        {
            tbMessageLine.Text = "";

            if (string.IsNullOrWhiteSpace(tbFileName.Text) || string.IsNullOrWhiteSpace(tbXMLFileType.Text) || string.IsNullOrWhiteSpace(tbDocSeqNbr.Text) || string.IsNullOrWhiteSpace(tbDocCount.Text))
            {
                tbMessageLine.Text = "Missing required entries. (XML File Name or XML File Type or Doc Seq# or Total Docs)";
                return;
            }

            int iDocSeqNbr = 0;
            int iDocCount = 0;

            if (Int32.TryParse(tbDocSeqNbr.Text, out iDocSeqNbr) == true)
            {
                if (Int32.TryParse(tbDocCount.Text, out iDocCount) == true)
                {
                    // Total Docs is only the typed or browsed count of PRIA_DOCUMENT nodes, so a
                    // sequence number in range can still exceed the number of EMBEDDED_FILE nodes
                    // found; then no node matches and the checksum box keeps its previous value.
                    if (iDocSeqNbr <= iDocCount && iDocSeqNbr > 0)
                    {
                        // load the XML file
                        FileStream fsXMLFile = new FileStream(tbFileName.Text, FileMode.Open, FileAccess.Read);
                        XmlDocument xmlDoc = new XmlDocument();
                        // With no resolver, Load does not fetch external DTDs or entities
                        // referenced by the file.
                        xmlDoc.XmlResolver = null;
                        // The using block closes the file as soon as Load has read it, before any
                        // node is searched.
                        using (fsXMLFile)
                        {
                            xmlDoc.Load(fsXMLFile);
                        }

                        // choose the correct XPath
                        string strPath = null;
                        // The comparison is exact and case-sensitive, so any other type text,
                        // including "Response", selects the response layout.
                        if (tbXMLFileType.Text == "Request")
                            strPath = "/REQUEST_GROUP/REQUEST/PRIA_REQUEST/PACKAGE/PRIA_DOCUMENT/EMBEDDED_FILE";
                        else
                            strPath = "/RESPONSE_GROUP/RESPONSE/RESPONSE_DATA/PRIA_RESPONSE/PACKAGE/PRIA_DOCUMENT/EMBEDDED_FILE";

                        // select a set of EMBEDDED_FILE nodes
                        XmlNodeList objDOCUMENTs = xmlDoc.SelectNodes(strPath);

                        // select the embedded document whose index was passed
                        int iDocument = 1;
                        // The counter starts at 1 and advances for every node, so it lines up with
                        // the 1-based sequence number; the loop keeps going after the match but
                        // writes nothing more. The base64 text itself, not the decoded file bytes,
                        // is what gets hashed.
                        foreach (XmlNode objPRIANode in objDOCUMENTs)
                        {
                            // if this is the correct iteration...
                            if (iDocument == iDocSeqNbr)
                            {
                                // find the DOCUMENT node
                                XmlNode objDOCUMENTNode = objPRIANode.SelectSingleNode("DOCUMENT");

                                // the contents of the node are the base64 file, so get it
                                string strBase64File = objDOCUMENTNode.InnerText;                                

                                // calculate the checksum and place into the checksum value textbox
                                tbChecksumValue.Text = getBase64Hash(strBase64File);
                            }

                            // increment the currently processed index
                            iDocument++;
                        }
                    }
                    else
                        tbMessageLine.Text = "Doc Seq# is invalid.";
                }
            }
        }

        /// <summary>
        /// Returns the form to its empty state, with the algorithm list set to its fourth entry
        /// (index 3); the password box is emptied with Clear because its content is held in
        /// Password, not Text.
        /// </summary>
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            cbAlgorithm.SelectedIndex = 3;
            tbUserName.Text = "";
            tbPassword.Clear();
            tbFileName.Text = "";
            tbXMLFileType.Text = "";
            tbSubmitterID.Text = "";
            tbSubmitterName.Text = "";
            tbPrimaryReference.Text = "";
            tbDocSeqNbr.Text = "";
            tbDocCount.Text = "";
            tbChecksumValue.Text = "";
            tbChecksumKey.Text = "";
            tbValidationResult.Text = "";
            tbMessageLine.Text = "";
        }

        /// <summary>
        /// Checks a stored checksum against the service: logs in with the salted password hash,
        /// then posts the checksum key and value and shows the returned is_valid value. Requires
        /// user name, password, checksum key and checksum value; the key normally comes from an
        /// earlier store.
        /// </summary>
        private void btnValidate_Click(object sender, RoutedEventArgs e)
        {
            tbMessageLine.Text = "";

            if (string.IsNullOrWhiteSpace(tbUserName.Text) || string.IsNullOrWhiteSpace(tbPassword.Password) || string.IsNullOrWhiteSpace(tbChecksumKey.Text) ||
                string.IsNullOrWhiteSpace(tbChecksumValue.Text))
            {
                tbMessageLine.Text = "Missing required entries. (User Name or Password or ChecksumKey or Checksum Value)";
                return;
            }

            var client = default(RestClient);
            var request = default(RestRequest);
            var response = default(IRestResponse);
            string strUrl = "https://apex-prd.synobex.org/APEX/Service/APEXPublicServer.svc/user/login";
            // The salt has to be fetched before hashing because the login sends the hash of
            // password plus salt; if the salt call fails GetSalt returns null, and concatenating
            // null adds nothing, so the password is hashed alone.
            string strSalt = GetSalt(tbUserName.Text);
            string strPassword = tbPassword.Password.ToString();
            string strHashPassword = HashPassword(strPassword, strSalt);
            // The body is built by concatenation in the shape {"user_name": name, "password":
            // hash}, with the values inserted as typed.
            string strJSON = "{\n\t\"user_name\" : \"";
            strJSON += tbUserName.Text;
            strJSON += "\",\n\t\"password\" : \"";
            strJSON += strHashPassword;
            strJSON += "\"\n}";

            //login 
            client = new RestClient(strUrl);
            request = new RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", strJSON, ParameterType.RequestBody);
            response = client.Execute(request);

            //response is Http Response
            if (response.IsSuccessful)
            {
                dynamic loginResult = JsonConvert.DeserializeObject(response.Content);
                // The token from the login reply is the only value carried into the next call,
                // where it travels in an access_token header.
                string strToken = loginResult.access_token;

                // reset the variables
                strUrl = null; client = null; request = null; response = null;

                // call ValidateChecksum
                strUrl = "https://apex-prd.synobex.org/APEX/Service/APEXPublicServer.svc/ValidateChecksum";
                client = new RestClient(strUrl);
                request = new RestRequest(Method.POST);
                strJSON = "{\n\t\"checksum_key\" : \"";
                strJSON += tbChecksumKey.Text;
                strJSON += "\",\n\t\"checksum\" : \"";
                strJSON += tbChecksumValue.Text;
                strJSON += "\"\n}";

                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("access_token", strToken);
                request.AddParameter("Validation", strJSON, ParameterType.RequestBody);
                response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    dynamic returnResult = JsonConvert.DeserializeObject(response.Content);
                    // is_valid is shown exactly as the service returns it, so the box holds the
                    // service's own text for the result.
                    string strIsValid = returnResult.is_valid;
                    tbValidationResult.Text = strIsValid;
                }
                else
                {
                    // A failed validate call reports only the HTTP status description, and it goes
                    // to the result box, not the message line.
                    string strMessage = "Web service call failed. (" + response.StatusDescription + ")";
                    tbValidationResult.Text = strMessage;
                }
            }
            else
            {
                // When login fails, the JSON error body is shown in the result box, or the call's
                // status when the body is empty or not JSON.
                string strErrorMessage = getErrorMessage(response);
                tbValidationResult.Text = strErrorMessage;
            }
        }

        /// <summary>
        /// Lets the user choose an .xml file, loads it, and fills the form according to its root
        /// element: REQUEST_GROUP uses the request layout, RESPONSE_GROUP the response layout, and
        /// any other root leaves only the file name filled in. Cancelling the dialog changes
        /// nothing.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".xml"; // Default file extension
            dlg.Filter = "XML Files (*.xml)|*.xml"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // Open document
                string filename = dlg.FileName;
                tbFileName.Text = filename;

                FileStream fsXMLFile = new FileStream(filename, FileMode.Open, FileAccess.Read);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                using (fsXMLFile)
                {
                    xmlDoc.Load(fsXMLFile);
                }

                XmlNode xmlNodeRoot = xmlDoc.SelectSingleNode("/REQUEST_GROUP");
                if (xmlNodeRoot != null)
                {
                    getRequestValues(xmlDoc);
                }
                else
                {
                    xmlNodeRoot = xmlDoc.SelectSingleNode("/RESPONSE_GROUP");
                    if (xmlNodeRoot != null)
                    {
                        getResponseValues(xmlDoc);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the type, submitter ID and name, primary reference and total document count from a
        /// request file. Total Docs is the number of PRIA_DOCUMENT nodes, which later bounds Doc
        /// Seq# in the calculate step. Each named node and attribute must be present in the file.
        /// </summary>
        private void getRequestValues(XmlDocument xmlRequest )
        {
            tbXMLFileType.Text = "Request";
           
            // parse Requesting_party
            XmlNode xmlpartyRequestingNode = xmlRequest.SelectSingleNode("/REQUEST_GROUP/REQUESTING_PARTY");
            tbSubmitterID.Text = xmlpartyRequestingNode.Attributes.GetNamedItem("_Identifier").Value;
            tbSubmitterName.Text = xmlpartyRequestingNode.Attributes.GetNamedItem("_Name").Value;

            // parse RECORDING_TRANSACTION_IDENTIFIER
            XmlNode xmlPrimaryReference = xmlRequest.SelectSingleNode("/REQUEST_GROUP/REQUEST/PRIA_REQUEST/RECORDING_TRANSACTION_IDENTIFIER");
            tbPrimaryReference.Text = xmlPrimaryReference.Attributes.GetNamedItem("_Value").Value;

            // parse Total Docs
            XmlNodeList xmlPackageNode = xmlRequest.SelectNodes("/REQUEST_GROUP/REQUEST/PRIA_REQUEST/PACKAGE/PRIA_DOCUMENT");
            tbDocCount.Text = xmlPackageNode.Count.ToString();
        }

        /// <summary>
        /// Fills the same fields as getRequestValues from the response layout, where the nodes sit
        /// under RESPONSE/RESPONSE_DATA/PRIA_RESPONSE instead of REQUEST/PRIA_REQUEST. Setting the
        /// type to "Response" makes the calculate step search the response path.
        /// </summary>
        private void getResponseValues(XmlDocument xmlResponse)
        {
            tbXMLFileType.Text = "Response";

            // parse Requesting_party
            XmlNode xmlpartyRequestingNode = xmlResponse.SelectSingleNode("/RESPONSE_GROUP/REQUESTING_PARTY");
            tbSubmitterID.Text = xmlpartyRequestingNode.Attributes.GetNamedItem("_Identifier").Value;
            tbSubmitterName.Text = xmlpartyRequestingNode.Attributes.GetNamedItem("_Name").Value;

            // parse RECORDING_TRANSACTION_IDENTIFIER
            XmlNode xmlPrimaryReference = xmlResponse.SelectSingleNode("/RESPONSE_GROUP/RESPONSE/RESPONSE_DATA/PRIA_RESPONSE/RECORDING_TRANSACTION_IDENTIFIER");
            tbPrimaryReference.Text = xmlPrimaryReference.Attributes.GetNamedItem("_Value").Value;

            // parse Total Docs
            XmlNodeList xmlPackageNode = xmlResponse.SelectNodes("/RESPONSE_GROUP/RESPONSE/RESPONSE_DATA/PRIA_RESPONSE/PACKAGE/PRIA_DOCUMENT");
            tbDocCount.Text = xmlPackageNode.Count.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the given text with SHA-384 and returns the 48-byte digest as
        /// base64, which is always 64 characters with no padding, since 48 is a multiple of 3. For
        /// base64 input the UTF-8 bytes are just the characters, so the digest covers the encoded
        /// text as it appears in the XML, including any line breaks it contains.
        /// </summary>
        public static string getBase64Hash(string strB64Source)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            byte[] datasrc = encoder.GetBytes(strB64Source);

            // Hash the data.
            byte[] hash = SHA384.Create().ComputeHash(datasrc);

            //return the base64 string of the hash
            string strRet = Convert.ToBase64String(hash, 0, hash.Length);
            return strRet;
        }

        /// <summary>
        /// Asks the service for the user's salt with a GET to a URL that carries the user name as a
        /// path segment, and returns the salt field of the JSON reply. On any unsuccessful response
        /// it returns null.
        /// </summary>
        public static string GetSalt(string srcUserName)
        {
            var client = default(RestClient);
            var request = default(RestRequest);
            var response = default(IRestResponse);
            string strSalt = null;

            string strUrl = "https://apex-prd.synobex.org/APEX/Service/APEXPublicServer.svc/user/" + srcUserName + "/salt";

            client = new RestClient(strUrl);
            request = new RestRequest(Method.GET);

            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            response = client.Execute(request);

            if (response.IsSuccessful)
            {
                dynamic loginResult = JsonConvert.DeserializeObject(response.Content);
                strSalt = loginResult.salt;
            }

            return strSalt;
        }

        /// <summary>
        /// Returns the JSON error body of a failed call as text, or the call's status when the body
        /// is empty or not JSON.
        /// </summary>
        public static string getErrorMessage(IRestResponse response)
        {
            // Any failure while reading the body as JSON, or while turning the result into text,
            // lands in the catch. The transport error message is preferred when it is set, because
            // it explains calls that never got an HTTP status.
            try
            {
                dynamic errorResult = JsonConvert.DeserializeObject(response.Content);
                return errorResult.ToString();
            }
            catch (Exception)
            {
                return "Web service call failed. (" + (response.ErrorMessage ?? response.StatusDescription) + ")";
            }
        }

        /// <summary>
        /// Joins password then salt, hashes the UTF-8 bytes with SHA-256, and returns the 32-byte
        /// digest as base64. The result is always 44 characters ending in one '=', since 32 bytes
        /// fill ten 3-byte groups with two bytes left over. The order matters: salt followed by
        /// password gives a different value.
        /// </summary>
        public static string HashPassword(string srcPassword, string srcSalt)
        {
            String hashValue = srcPassword + srcSalt;
            SHA256Managed sha256 = new SHA256Managed();
            UTF8Encoding encoder = new UTF8Encoding();

            return Convert.ToBase64String(sha256.ComputeHash(encoder.GetBytes(hashValue)));
        }


        /// <summary>
        /// Logs in the same way as the validate handler, then posts the checksum value and writes
        /// the checksum key the service returns into the key box, where validate later reads it.
        /// Only user name, password and checksum value are required.
        /// </summary>
        private void btnStore_Click(object sender, RoutedEventArgs e)
        {
            tbMessageLine.Text = "";

            if (string.IsNullOrWhiteSpace(tbUserName.Text) || string.IsNullOrWhiteSpace(tbPassword.Password) || string.IsNullOrWhiteSpace(tbChecksumValue.Text))
            {
                tbMessageLine.Text = "Missing required entries. (User Name or Password or ChecksumValue)";
                return;
            }

            // Login
            var client = default(RestClient);
            var request = default(RestRequest);
            var response = default(IRestResponse);
            string strUrl = "https://apex-prd.synobex.org/APEX/Service/APEXPublicServer.svc/user/login";
            string strSalt = GetSalt(tbUserName.Text);
            string strPassword = tbPassword.Password.ToString();
            string strHashPassword = HashPassword(strPassword, strSalt);
            string strJSON = "{\n\t\"user_name\" : \"";
            strJSON += tbUserName.Text;
            strJSON += "\",\n\t\"password\" : \"";
            strJSON += strHashPassword;
            strJSON += "\"\n}";

            //login 
            client = new RestClient(strUrl);
            request = new RestRequest(Method.POST);
            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Content-Type", "application/json");
            request.AddParameter("Login", strJSON, ParameterType.RequestBody);
            response = client.Execute(request);

            //response is Http Response
            if (response.IsSuccessful)
            {
                dynamic loginResult = JsonConvert.DeserializeObject(response.Content);
                string strToken = loginResult.access_token;

                // Store
                Console.WriteLine("Start: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff"));
                strUrl = null; client = null; request = null; response = null;

                strUrl = "https://apex-prd.synobex.org/APEX/Service/APEXPublicServer.svc/StoreChecksum";
                client = new RestClient(strUrl);
                request = new RestRequest(Method.POST);
                strJSON = "{\n\t\"checksum\" : \"";
                strJSON += tbChecksumValue.Text;
                strJSON += "\"\n}";

                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("access_token", strToken);
                request.AddParameter("StoreChecksum", strJSON, ParameterType.RequestBody);
                response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    dynamic protectResult = JsonConvert.DeserializeObject(response.Content);
                    string strChecksumKey = protectResult.checksum_key;
                    tbChecksumKey.Text = strChecksumKey;
                }
                else
                {
                    // Store failures go to the message line, while a login failure below goes to
                    // the validation result box.
                    string strMessage = "Web service call failed. (" + response.StatusDescription + ")";
                    tbMessageLine.Text = strMessage;
                }

                Console.WriteLine("End: " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff"));
            }
            else
            {
                // A login failure is reported through getErrorMessage, the same way as in the
                // validate handler.
                string strErrorMessage = getErrorMessage(response);
                tbValidationResult.Text = strErrorMessage;
            }
        }

    }
}
