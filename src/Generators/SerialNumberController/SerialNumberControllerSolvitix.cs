/*
 * Checks serial numbers against a remote HTTP service and builds serial-number ranges and
 * randomized series. For a tracked item listed in a configured view, IsSerialNumberAllowed takes a
 * stored token or fetches one through VerifyAuthentication, which writes the token to the database
 * on success. VerifySinglePack then reads the batch row for the item and sends the serial with its
 * batch, expiry date and bar code as a GET request. A missing or unsuccessful reply becomes error
 * 999. All queries go through the Connection set in the constructor. The static generator steps
 * through a custom character set by a fixed stride and picks a random offset inside each stride.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.RestApiClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.DataObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Utilities;
using Fensanix.Sbo.Logex.Data;
using Fensanix.Sbo.Logex.Data.Generators.SerialNumberController;
using System.Collections.ObjectModel;
using System.Reflection;
using Fensanix.Sbo.Logex.Data.Providers;
using Fensanix.Foundation;
using System.Transactions;
using Fensanix.Sbo.Logex.Solvitix.DataObjects;
using Fensanix.Sbo.Logex.Solvitix.BusinessObjects.Definitions;
using System.Security.Cryptography;

namespace Fensanix.Sbo.Logex.Solvitix.Generators.SerialNumberController
{
    public class SerialNumberControllerSolvitix : SboProvider, ISerialNumberSolvitixController
    {
        /// <summary>
        /// Shared by every instance and by the static generator methods, and named after the
        /// declaring type.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Its field names match the query-string keys that VerifySinglePack writes by hand into
        /// the URL.
        /// </summary>
        public class WebServiceSinglePackRequest 
        {
            public string channel_key;
            public string warehouse_id;
            public string product_code;
            public string serial_number;
            public string batch;
            public string expiry_date;
            public string language;
        }

        /// <summary>
        /// Parsed reply of the authorization POST. When success is true, token, currentTime and
        /// expiresInMinutes are written to the token table, and token is used for the check.
        /// </summary>
        [Serializable]
        public class WebServiceAuthResponse
        {
            public Boolean success;
            public String token;
            public String message;
            public String currentTime;
            public Int32 expiresInMinutes;
        }

        /// <summary>
        /// Parsed reply of the single-pack check. Only success and message are read, and message
        /// becomes the error text when success is false.
        /// </summary>
        [Serializable]
        public class WebServiceResponse
        {
            public Boolean success;
            public String message;
            public Object data;
        }

        public static class Grouping
        {
            public const string General = "General";

            public const string MovilitasAPI = "Movilitas API";
        }

        /// <summary>
        /// Each ID joins ExtCode and a parameter code with a dot. The NOV_ suffixes repeat the
        /// values in TordeniaExtensionParameterCodesSolvitix.
        /// </summary>
        public static class IDs
        {
            public const string ExtCode                                   = "NOV_DSNC";
            public const string ExtParamAskForDestLocBeforeSerialNumbers  = "NOV_DSNC.SC-ALBS";
            public const string ExtParamAlwaysInUppercase                 = "NOV_DSNC.SC-AIUC";
            public const string ExtParamWarnForSentSerialNumberOnPicking  = "NOV_DSNC.SC-WSSP";
            public const string ExtParamView                              = "NOV_DSNC.NOV_SCV";
            public const string ExtParamApiKey                            = "NOV_DSNC.NOV_AKEY";
            public const string ExtParamURL                               = "NOV_DSNC.NOV_SURL";
            public const string ExtParamAURL                              = "NOV_DSNC.NOV_AURL";
            public const string ExtParamApiSecret                         = "NOV_DSNC.NOV_ASEC";
            public const string ExtParamWarehouseId                       = "NOV_DSNC.NOV_SWHS";
            public const string ExtParamProductCodeScheme                 = "NOV_DSNC.NOV_PCS";
            public const string ExtParamLanguage                          = "NOV_DSNC.NOV_LANG";
            public const string ExtParamChannelKey                        = "NOV_DSNC.NOV_SCK";

        }

        /// <summary>
        /// Leaves Connection as the base class sets it. Every query method below reads Connection,
        /// so it has to be assigned before they run.
        /// </summary>
        public SerialNumberControllerSolvitix()
        {
            
        }

        /// <summary>
        /// All later queries and providers in this instance use this connection.
        /// </summary>
        public SerialNumberControllerSolvitix(SboConnection conn)
        {
            base.Connection = conn;
        }

        /// <summary>
        /// Returns every serial from start to end inclusive, each padded back to the digit width of
        /// the inputs and carrying the shared prefix. When start is greater than end, the
        /// collection comes back empty.
        /// </summary>
        public Collection<string> CreateSerialNumberRange(TordeniaDictionary<string, TordeniaParameterValue> parameters, string startSerialNumber,
            string endSerialNumber, DocumentRef docRef)
        {

            BigInteger val1;
            BigInteger val2;

            Collection<string> rv = new Collection<string>();
            string prefix = string.Empty;
            string endPrefix = string.Empty;
            string vstart = startSerialNumber;
            string vend = endSerialNumber;

            // Read once per call through a provider on the same connection. When set, it
            // upper-cases the whole serial, prefix included, but only at output, after the prefix
            // comparison below.
            bool forceUppercase = new TordeniaSerialNumberProvider(Connection).AllwaysEnterInUppercase();

            // The branch runs unless both serials parse as whole numbers, so a plain number and a
            // prefixed serial still get the prefix and width checks.
            if (!BigInteger.TryParse(startSerialNumber, out val1) ||
                !BigInteger.TryParse(endSerialNumber, out val2))
            {
                // Both serials must end in a digit. This also means the scans below always find at
                // least the last character as a number, so val1 and val2 are always reset to the
                // full numeric tail.
                if (!BigInteger.TryParse(startSerialNumber.Substring(startSerialNumber.Length - 1), out val1))
                {
                    throw new FensanixException(FensanixErrors.SerialNumberForRangeShouldBeNumeric(s_log,
                        startSerialNumber));
                }
                if (!BigInteger.TryParse(endSerialNumber.Substring(endSerialNumber.Length - 1), out val2))
                {
                    throw new FensanixException(FensanixErrors.SerialNumberForRangeShouldBeNumeric(s_log,
                        endSerialNumber));
                }

                // The first index whose entire remainder parses wins, which gives the longest
                // numeric tail. For example, with A1B23 the tail 1B23 fails at index 1 and 23
                // parses at index 3, so the prefix is A1B and vstart is 23.
                for (int i = 0; i < startSerialNumber.Length; i++)
                {
                    if (Char.IsDigit(startSerialNumber[i]))
                    {
                        if (BigInteger.TryParse(startSerialNumber.Substring(i), out val1))
                        {
                            vstart = startSerialNumber.Substring(i);
                            prefix = startSerialNumber.Substring(0, i);
                            break;
                        }
                    }
                }

                for (int i = 0; i < endSerialNumber.Length; i++)
                {
                    if (Char.IsDigit(endSerialNumber[i]))
                    {
                        if (BigInteger.TryParse(endSerialNumber.Substring(i), out val2))
                        {
                            vend = endSerialNumber.Substring(i);
                            // The non-numeric head of the end serial is kept in endPrefix only so it
                            // can be compared with prefix below; it is never appended.
                            endPrefix = endSerialNumber.Substring(0, i);
                            break;
                        }
                    }
                }

                // Widths are compared on the numeric tails with their leading zeros kept. SN0098
                // and SN0102 both give 4 digits and pass, while SN98 and SN0102 are rejected.
                if (vstart.Length != vend.Length)
                {
                    throw new FensanixException(
                        FensanixErrors.SerialNumberForRangeAmountDigitsShouldBeEqual(s_log, startSerialNumber,
                            endSerialNumber));
                }
                // string.Equals is ordinal and case-sensitive, so sn0098 and SN0102 are rejected
                // even when uppercasing is on.
                if (!prefix.Equals(endPrefix))
                {
                    throw new FensanixException(FensanixErrors.SerialNumberForRangePrefixDoesNotMatch(s_log,
                        startSerialNumber, endSerialNumber));
                }
            }
            // Trace for SN0098 to SN0102: prefix SN, width 4, values 98 through 102, giving
            // SN0098, SN0099, SN0100, SN0101 and SN0102.
            BigInteger current = val1;
            // When both inputs parse as plain numbers, the width check is skipped and the wider
            // input sets the width. For example, 7 to 10 gives 07, 08, 09 and 10.
            int maxLength = Math.Max(vstart.Length, vend.Length);
            char padChar = '0';

            while (current <= val2)
            {
                // PadLeft restores the leading zeros lost by the number conversion. If a value
                // grows wider than maxLength, it is not truncated.
                string serial = prefix + current.ToString().PadLeft(maxLength, padChar);
                if (forceUppercase)
                {
                    serial = serial.ToUpper();
                }
                rv.Add(serial);
                current++;
            }

            return rv;
        }

        public int SerialNumbersAdded(TordeniaDictionary<string, TordeniaParameterValue> parameters, Collection<string> createdSerialNumbers, DocumentRef docRef)
        {
            // do nothing
            return 0;
        }

        /// <summary>
        /// Answers No for every warehouse, location and item list, and reads no parameter.
        /// </summary>
        public EnterSerialNumbers NeedToEnterSerialNumbers(TordeniaDictionary<string, TordeniaParameterValue> parameters, string fromTordeniaWarehouse, string toTordeniaWarehouse,
            string fromLocation, string toLocation, Collection<string> listOfItemCodes)
        {
            return EnterSerialNumbers.No;
        }

        /// <summary>
        /// Adds at most one error and returns the same collection the caller passed in. The
        /// warnings, fullListOfSerialNumbers and most location and document arguments are not read.
        /// </summary>
        public Collection<FensanixError> IsSerialNumberAllowed(TordeniaDictionary<string, TordeniaParameterValue> parameters, string objectType, int? docEntry, int? serialKey,
            Collection<string> serialNumbers, int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode, string destinationTordeniaWarehouseCode,
            string sourceStorageLocationCode, string destinationStorageLocationCode, int? baseEntry, string baseType,
            string itemCode, Collection<FensanixError> listOfErrors, Collection<string> fullListOfSerialNumbers,
            ref TordeniaDictionary<string, SerialNumberWarnReply> warnings, bool useTrack)
        {

            String token = null;
            WebServiceAuthResponse response = null;

            // When tracking is off, there are no serial numbers, or the item is not in the
            // configured view, no service call is made and no error is added.
            if (useTrack == false || serialNumbers == null) { return listOfErrors; }

            //Verify Items is permitted.
            if (IsItemAllowed(parameters, itemCode) == false) { return listOfErrors; }

            //Get authorization token.
            token = GetToken();
            // A new token is requested only when no stored token text is found. On success,
            // VerifyAuthentication also writes that token to the table.
            if (String.IsNullOrEmpty(token)) 
            {
                response = VerifyAuthentication(parameters);
                if (response != null && response.success == true)
                {
                    token = response.token;
                }
            }

            // Without any token, no single-pack request is made and a fixed authorization error is
            // returned.
            if (String.IsNullOrEmpty(token) == false)
            {
                //Verify single pack.
                WebServiceResponse responseServiceSingle  = VerifySinglePack(parameters, itemCode, itriKey, serialNumbers[0], token);
                // Only the first entry of serialNumbers is sent. A null reply means the request
                // threw at the HTTP level and is reported with a fixed text.
                if (responseServiceSingle == null) 
                {
                    listOfErrors.Add(new FensanixError(999, "No response", new object[0]));
                    return listOfErrors;
                }

                // An unsuccessful reply passes the service's own message through as the error
                // text, with the same code 999.
                if (responseServiceSingle.success == false)
                {
                    listOfErrors.Add(new FensanixError(999, responseServiceSingle.message, new object[0]));
                    return listOfErrors;
                }

            }
            else
            {
                listOfErrors.Add(new FensanixError(999, "No authorization Movilitas API", new object[0]));
                return listOfErrors;
            }

            return listOfErrors;
        }

        /// <summary>
        /// Returns the Token column of the first row of the stored-token query, or null when the
        /// query returns no rows.
        /// </summary>
        public string GetToken()
        {
            String result = null;
            String sql    = null;

            sql = SboCommands.GetQueryGetToken(Connection);
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, sql, Connection))
            {
                if (rs.EoF == false)
                {
                    result = rs.GetTypedValue<String>("Token");
                }
            }

            return result;

        }

        /// <summary>
        /// The view name comes from the view parameter, defaulting to empty. The item counts as
        /// allowed when the query built from that view and the item code returns at least one row.
        /// </summary>
        public bool IsItemAllowed(TordeniaDictionary<string, TordeniaParameterValue> parameters, string itemCode)
        {

            String resultSql  = null;
            Boolean result    = false;

            string view = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_VIEW, "");
            resultSql   = SboCommands.GetQueryGetItems(view, itemCode, Connection);
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, resultSql, Connection))
            {
                if (rs.RecordCount > 0)
                {
                    result = true;
                }
            }
            return result;

        }

        /// <summary>
        /// Posts the key and secret from the parameters to the authorization URL. When the reply
        /// reports success, it stores the token row before returning the parsed reply.
        /// </summary>
        public WebServiceAuthResponse VerifyAuthentication(TordeniaDictionary<string, TordeniaParameterValue> parameters)
        {
            //JSON request to be sent.
            String      action          = "";
            string      URL             = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_AUTH_URL, "");
            string      apiKey          = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_API_KEY, "");
            string      apiSecret       = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_API_SECRET, "");
            // These ServicePointManager settings are process-wide and stay in effect for later
            // requests: TLS 1.2 only, up to 9999 connections per host, and idle connections
            // expiring at once.
            ServicePointManager.Expect100Continue       = true;
            ServicePointManager.SecurityProtocol        = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit  = 9999;
            ServicePointManager.MaxServicePointIdleTime = 0;
            RestApiCient 
                client = new RestApiCient(URL);

            // The action path is empty, so the POST goes to the configured URL itself. The JSON
            // body lists api_key before api_secret, following the DataMember order.
            RestApiResponse<WebServiceAuthResponse> response = client.DoAction<WebServiceAuthRequest, WebServiceAuthResponse>(
                RestMethodType.POST, "", new WebServiceAuthRequest()
                {
                    api_key = apiKey,
                    api_secret = apiSecret
                },
                RestApiSerializationType.JSON);

            // The parsed reply is returned even when success is false, so callers must check
            // success. Null comes back only when DoAction returns null.
            if (response != null)
            {
                // currentTime is passed on as the string the service sent, together with the
                // lifetime in minutes, to build the insert query for the token row.
                if (response.ResponseObject.success == true)
                {
                    //Query to be executed.
                    action = SboCommands.InsertToken(response.ResponseObject.token,
                                                     response.ResponseObject.currentTime,
                                                     response.ResponseObject.expiresInMinutes,
                                                     Connection.DbTool);
                    s_log.Debug("The token insert query has been created.");

                    //Execute action.
                    SboRecordsetHelper.RunQueryNoReturn(s_log, action, Connection);
                    s_log.Debug(String.Format("The execute: '{0}'", "success"));
                }
                return response.ResponseObject;
            }

            return null;
        }

        /// <summary>
        /// Builds a GET request from the settings and the batch row of itriKey. It returns the
        /// parsed reply, or null when the request throws a WebException.
        /// </summary>
        public WebServiceResponse VerifySinglePack(TordeniaDictionary<string, TordeniaParameterValue> parameters, 
                                                   string itemCode, 
                                                   int?   itriKey, 
                                                   String serialNumber,
                                                   String token)
        {

            //JSON request to be sent.
            String action           = null;
            String URL              = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_API_URL, "");
            String channel_key      = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_CHANNEL_KEY, "");
            String warehouse_id     = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_WHS, "");
            String language         = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_LANGUAGE, "");
            String product_code_scheme = TordeniaParameterValueProvider.GetParameterValue(parameters, TordeniaExtensionParameterCodesSolvitix.SERIALNUMBER_CONTROLER_PRODUCT_CODE_SCHEME, "");
            String lot              = null;
            DateTime? bestBeforeDate = null;
            String codebars         = null;
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol  = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 9999;
            // Convert.ToInt32 turns a null itriKey into 0 before the batch query is built.
            action    = SboCommands.GetQueryGetBatchInfo(Convert.ToInt32(itriKey), Connection);

            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, action, Connection))
            {
                // If no batch row exists, lot, bestBeforeDate and codebars stay null.
                if (rs.RecordCount > 0 && rs.EoF == false)
                {
                    lot       = rs.GetTypedValue<String>("BatchNumber");
                    bestBeforeDate = rs.GetTypedValue<DateTime?>("BestBeforeDate");
                    codebars  = rs.GetTypedValue<String>("CodeBars");
                }
            }

            // The token is sent both in the query string and in the x-access-token header. Values
            // are URL-encoded, and expiry_date is written as two-digit year, month, day, for
            // example 250131, or left empty when there is no best-before date.
            URL = String.Format("{0}?token={1}&channel_key={2}&warehouse_id={3}&product_code={4}&serial_number={5}&batch={6}&expiry_date={7}&language={8}&product_code_scheme={9}",
                URL, WebUtility.UrlEncode(token), WebUtility.UrlEncode(channel_key), WebUtility.UrlEncode(warehouse_id), WebUtility.UrlEncode(codebars),
                WebUtility.UrlEncode(serialNumber), WebUtility.UrlEncode(lot), bestBeforeDate?.ToString("yyMMdd"), WebUtility.UrlEncode(language), WebUtility.UrlEncode(product_code_scheme));
            // Uri throws UriFormatException when the API URL parameter is empty or not absolute.
            // Only the path part is logged, so the query values, the token among them, stay out of
            // the log.
            Uri address = new Uri(URL);
            s_log.Debug(String.Format("The URL: '{0}'", address.GetLeftPart(UriPartial.Path)));

            // Create and initialize the web request.
            RestApiResponse<WebServiceResponse> response               = new RestApiResponse<WebServiceResponse>();
            HttpWebRequest                      httpWebRequest         = (HttpWebRequest)WebRequest.Create(address.AbsoluteUri);
            httpWebRequest.ContentType = "application/json";
            s_log.Debug(String.Format("The ContentType: '{0}'", httpWebRequest.ContentType));
            httpWebRequest.Method      = "GET";
            s_log.Debug(String.Format("The Method: '{0}'", httpWebRequest.Method));
            // The header carries the same token as the query string, and only the header name is
            // logged.
            httpWebRequest.Headers.Add("x-access-token", token);
            s_log.Debug(String.Format("The Header: '{0}'", "x-access-token"));

            //Retrieve the response

            HttpWebResponse webResponse;
            try
            {
                // Only a response with a success status gets past this call and is read below.
                webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // An error status, or no answer at all, reaches the caller as no response.
                s_log.Error("The verify single pack request failed.", ex);
                return null;
            }

            // The body is read in full as text and logged as received before it is parsed.
            using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
            {
                response.ResponseString = reader.ReadToEnd();
                s_log.Debug(String.Format("The response: '{0}'", response.ResponseString));
            }

            //Deserialize the response
            response.ResponseHttpStatus = webResponse.StatusCode;
            s_log.Debug(String.Format("The ResponseHttpStatus: '{0}'", response.ResponseHttpStatus));
            response.ResponseObject     = RestJsonSerializer.JsonDeserialize<WebServiceResponse>(response.ResponseString);
            s_log.Debug(String.Format("The ResponseObject: '{0}'", response.ResponseObject.ToString()));

            if (response != null)
            {
                return response.ResponseObject;
            }

            return null;

        }

        /// <summary>
        /// Returns numberOfSerialNumbers serials, each built as prefix plus body plus suffix,
        /// totalLength characters long. It also returns the last value of the final block. With
        /// stride 10 and start body s, the first serial is s plus 0 to 9, the second is s+10 plus 0
        /// to 9, and the returned last value is s+19.
        /// </summary>
        public static Tuple<List<string>, string> GetNewSerialNumbersAndLastGeneratedSerialNumber(string prefix, string suffix,
            int randomizationNumber, int totalLength, string disallowedCharacters, int numberOfSerialNumbers,
            string startSerialNumber)
        {
            string logParameters =
                string.Format(" {0}: '{1}';", "prefix", prefix) +
                string.Format(" {0}: '{1}';", "suffix", suffix) +
                string.Format(" {0}: '{1}';", "randomizationNumber", randomizationNumber) +
                string.Format(" {0}: '{1}';", "totalLength", totalLength) +
                string.Format(" {0}: '{1}';", "disallowedCharacters", disallowedCharacters) +
                string.Format(" {0}: '{1}';", "numberOfSerialNumbers", numberOfSerialNumbers) +
                string.Format(" {0}: '{1}'", "startSerialNumber", startSerialNumber);
            s_log.Debug(MethodInfo.GetCurrentMethod().Name + Environment.NewLine + logParameters);

            // Normalizing comes before the checks, so the checks and the generation both see
            // upper-case, non-null values.
            GenerateSerialNumbers_InitializeParametersIfNeeded(ref prefix, ref suffix, ref randomizationNumber,
                                                               ref disallowedCharacters, ref startSerialNumber);
            GenerateSerialNumbers_ParameterChecks(prefix, suffix, totalLength, disallowedCharacters,
                                                  startSerialNumber, numberOfSerialNumbers, logParameters);

            // Its first character is used below to pad each body to full width.
            var numberSystem = new CustomAlphanumericNumberSystem(disallowedCharacters);

            // Only the body between prefix and suffix is counted. For example, totalLength 10 with
            // prefix AB and suffix Z gives length 7, and start AB0000123Z gives body 0000123. The
            // checks guarantee that this Substring stays in bounds.
            var length = totalLength - prefix.Length - suffix.Length;
            startSerialNumber = startSerialNumber.Substring(prefix.Length, length);

            var newSerialNumbers = new List<string>();
            var currentSerialNumber = startSerialNumber;
            // Offsets come from a cryptographic generator, which is disposed after the loop.
            using (var rand = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < numberOfSerialNumbers; i++)
                {
                    // The offset stays below randomizationNumber, so a serial never reaches the
                    // start of the next block.
                    var newSerialNumber = numberSystem.IncrementString(currentSerialNumber: currentSerialNumber,
                                                                       increment: new BigInteger(NextRandom(rand, randomizationNumber)));
                    // A result wider than the body no longer fits in totalLength. The whole call
                    // then fails and no partial list is returned.
                    if (newSerialNumber.Length > length) // if overflow - throw exception
                    {
                        s_log.Error(MethodInfo.GetCurrentMethod().Name + Environment.NewLine + logParameters);
                        throw new FensanixException(FensanixErrors.NotEnoughSerialNumberForLength(s_log, totalLength));
                    }

                    newSerialNumbers.Add(newSerialNumber);
                    // The block start advances by the full stride, so with stride 10 the blocks
                    // are s to s+9, s+10 to s+19, and so on.
                    currentSerialNumber = numberSystem.IncrementString(currentSerialNumber: currentSerialNumber,
                                                                       increment: new BigInteger(randomizationNumber));
                    // This check also runs after the final serial, so a call fails when the start
                    // of the block after the last one does not fit.
                    if (currentSerialNumber.Length > length) // if overflow - throw exception
                    {
                        s_log.Error(MethodInfo.GetCurrentMethod().Name + Environment.NewLine + logParameters);
                        throw new FensanixException(FensanixErrors.NotEnoughSerialNumberForLength(s_log, totalLength));
                    }
                }
            }
            // Stepping back one gives the last value of the final block, s plus count times stride
            // minus one.
            currentSerialNumber = numberSystem.IncrementString(currentSerialNumber: currentSerialNumber,
                                                               increment: BigInteger.MinusOne);

            // Bodies are left-padded with the first number-system character and then wrapped in
            // prefix and suffix.
            newSerialNumbers = newSerialNumbers.Select(x => prefix + x.PadLeft(length, numberSystem.Characters[0]) + suffix).ToList();
            currentSerialNumber = prefix + currentSerialNumber.PadLeft(length, numberSystem.Characters[0]) + suffix;

            return new Tuple<List<string>, string>(newSerialNumbers, currentSerialNumber);
        }

        /// <summary>
        /// Turns four random bytes into an unsigned 32-bit value and reduces it modulo maxValue,
        /// giving 0 to maxValue minus 1. With randomizationNumber 1, every offset is 0 and the
        /// series is consecutive.
        /// </summary>
        private static int NextRandom(RandomNumberGenerator generator, int maxValue)
        {
            byte[] buffer = new byte[4];
            generator.GetBytes(buffer);
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)maxValue);
        }

        /// <summary>
        /// Nulls become empty and all strings are upper-cased with the invariant culture, so a
        /// lower-case prefix still matches. A stride of zero or less becomes 1, which keeps
        /// NextRandom's modulo positive.
        /// </summary>
        private static void GenerateSerialNumbers_InitializeParametersIfNeeded(ref string prefix, ref string suffix, ref int randomizationNumber,
                                                ref string disallowedCharacters, ref string startSerialNumber)
        {
            prefix               = (prefix               ?? string.Empty).ToUpper(CultureInfo.InvariantCulture);
            suffix               = (suffix               ?? string.Empty).ToUpper(CultureInfo.InvariantCulture);
            disallowedCharacters = (disallowedCharacters ?? string.Empty).ToUpper(CultureInfo.InvariantCulture);
            startSerialNumber    = (startSerialNumber    ?? string.Empty).ToUpper(CultureInfo.InvariantCulture);

            if (randomizationNumber <= 0) { randomizationNumber = 1; }
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure. A FensanixException is logged
        /// with all parameters and rethrown unchanged.
        /// </summary>
        private static void GenerateSerialNumbers_ParameterChecks(
            string prefix, string suffix, int totalLength, string disallowedCharacters,
            string startSerialNumber, int numberOfSerialNumbers, string logParameters)
        {
            try
            {
                if (numberOfSerialNumbers <= 0)
                {
                    throw new FensanixException(
                        FensanixErrors.NumberOfSerialNumbersShouldBeMoreThanZero(s_log));
                }

                if (!startSerialNumber.StartsWith(prefix, StringComparison.Ordinal))
                {
                    throw new FensanixException(
                        FensanixErrors.DoesntStartWithPrefix(s_log, startSerialNumber, prefix));
                }

                if (!startSerialNumber.EndsWith(suffix, StringComparison.Ordinal))
                {
                    throw new FensanixException(
                        FensanixErrors.DoesntEndWithSuffix(s_log, startSerialNumber, suffix));
                }

                // Together with the next check, the start must have exactly totalLength
                // characters.
                if (startSerialNumber.Length < totalLength)
                {
                    throw new FensanixException(
                        FensanixErrors.IsShorterThanLength(s_log, startSerialNumber, totalLength));
                }

                if (startSerialNumber.Length > totalLength)
                {
                    throw new FensanixException(
                        FensanixErrors.IsLongerThanLength(s_log, startSerialNumber, totalLength));
                }

                // At least one body character is required, so prefix AB and suffix Z with
                // totalLength 3 fail.
                if (prefix.Length + suffix.Length >= totalLength)
                {
                    throw new FensanixException(
                        FensanixErrors.SumOfPrefixSuffixLengthsIsGreaterOrEqualToTotalLength(
                            s_log, totalLength, prefix, suffix));
                }

                // The test covers the whole start, prefix and suffix included, against the
                // upper-cased disallowed characters.
                foreach (var disallowedCharacter in disallowedCharacters)
                {
                    if (startSerialNumber.Contains(disallowedCharacter))
                    {
                        throw new FensanixException(
                            FensanixErrors.ContainsDisallowedCharacters(s_log, startSerialNumber));
                    }
                }
            }
            catch (FensanixException)
            {
                s_log.Error(MethodInfo.GetCurrentMethod().Name + Environment.NewLine + logParameters);
                throw;
            }
        }

        /// <summary>
        /// Without the useTrack flag no check is made: listOfErrors comes back as passed, and
        /// warnings is left untouched.
        /// </summary>
        public Collection<FensanixError> IsSerialNumberAllowed(TordeniaDictionary<string, TordeniaParameterValue> parameters, string objectType, 
                                                               int? docEntry, int? serialKey, Collection<string> serialNumbers,
                                                               int? itriKey, bool? inStock, string sourceTordeniaWarehouseCode, 
                                                               string destinationTordeniaWarehouseCode, string sourceStorageLocationCode, 
                                                               string destinationStorageLocationCode, int? baseEntry, string baseType, 
                                                               string itemCode, Collection<FensanixError> listOfErrors, 
                                                               Collection<string> fullListOfSerialNumbers,
                                                               ref TordeniaDictionary<string, SerialNumberWarnReply> warnings)
        {

            return listOfErrors;

        }

    }

}
