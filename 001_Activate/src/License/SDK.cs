/*
 * Defines the request and response messages of a licence service, their text and XML encodings,
 * and the exceptions raised when they fail. Requests encode as "tag;code;PCID;" and are parsed
 * back by OperationRequestFactory, which picks the class by comparing the leading tag with each
 * class's GetHash. Responses encode as a tag followed by ';'-separated "label:value" fields, and
 * OperationResponseFactory turns that text back into typed objects. For offline use, requests and
 * responses are saved to and read from XML files. A saved response carries digests of the request
 * code and PC id plus a digest over its text and status, which Read recomputes before returning.
 * ActivationResponseValidator then checks a read activation against the local code, PC id and
 * licence period.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace License {
    /// <summary>
    /// Adds a host field to the base request and writes it after the base fields. With code text C,
    /// PCID P and host H the text is "A;C;P;H;".
    /// </summary>
    public class ActivationRequest : OperationRequest {
        public string host { get; set; }
        public ActivationRequest(string code, string PCID) : base(code, PCID) { }
        public ActivationRequest() { }
        /// <summary>
        /// The one-letter tag is compared with input[0] in the factory and with the type element in
        /// the XML reader. Tags must stay distinct across classes: A, C, F, L, R and S are used
        /// here.
        /// </summary>
        public override string GetHash() {
            return "A";
        }

        public override string ToString() {
            // Host comes last, so OperationRequestFactory finds it at input[3]. A null host
            // concatenates as nothing.
            return base.ToString() + host + SEPARATOR;
        }
    }

    /// <summary>
    /// Text form is "Activate;Date:&lt;timestamp&gt;;". OperationResponseFactory strips the "Date:"
    /// prefix and hands the rest to Library.TimeStamp.
    /// </summary>
    public class ActivationResponse : OperationResponse {
        private DateTime _firstActivation;
        /// <summary>
        /// Start of the licence period. ValidateTheCode adds the period to this value to decide
        /// expiry.
        /// </summary>
        public DateTime FirstActivation { 
            get { return _firstActivation; } 
            set { _firstActivation = value; }
        }
        public override string ToString() {
            return Hash() + RESPSEPARATOR + 
                    DateLabel() + VALSEPARATOR + 
                    new Library.TimeStamp(_firstActivation).ToString() + RESPSEPARATOR;
        }

        /// <summary>
        /// Static so the factory can match the leading field without creating an instance.
        /// </summary>
        public static string Hash() {
            return "Activate";
        }

        public static string DateLabel() {
            return "Date";
        }
    }

    /// <summary>
    /// Common base, so callers can catch every offline-file failure in one handler.
    /// </summary>
    public class OfflineOperationError : Exception {
    }

    public class InvalidOfflineOperationFile : OfflineOperationError {
    }

    public class IncompatibleCodeError : OfflineOperationError {
    }

    public class IncompatiblePCIDError : OfflineOperationError {
    }

    public class CorruptedOfflineOperationFile : OfflineOperationError {
    }

    public static class ActivationResponseValidator {
        /// <summary>
        /// response.code holds a digest (Read fills it from the CH element), so the local code is
        /// digested the same way before comparing. The period is checked only after the code
        /// matches.
        /// </summary>
        public static void ValidateTheCode(this ActivationResponse response, string code) {
            string hashedCode = Library.UI_MD5.GetMD5(code);
            if (!response.code.Equals(hashedCode)) {
                throw new IncompatibleCodeError();
            } else {
                TimeLicComponent tlc = new CodeExploded(code).GetTime();
                // Only time-boxed licences expire. Other TimeLicComponent kinds pass once the code
                // matches.
                if (tlc is TimeBoxedLic) {
                    TimeSpan period = (tlc as TimeBoxedLic).getLicensePeriod();
                    // Example: first activation on day 0 with a 30-day period passes through day
                    // 30 and throws on day 31. The comparison uses local time from DateTime.Now.
                    if ((response.FirstActivation + period) < DateTime.Now) {
                        throw new LicenseExpiredError();
                    }
                }
            }
        }

        /// <summary>
        /// Same digest comparison as for the code, applied to the PC id copied from the PH element.
        /// </summary>
        public static void ValidatePCID(this ActivationResponse response, string PCID) {
            if (!response.PCID.Equals(Library.UI_MD5.GetMD5(PCID))) {
                throw new IncompatiblePCIDError();
            }
        }
    }

    /// <summary>
    /// Constructors set the fields directly instead of chaining to the base. The parameterless one
    /// is also created just to read its tag.
    /// </summary>
    public class CheckRequest : OperationRequest {
        public CheckRequest() {
            this._code = new Code("");
            this._PCID = "";
        }

        public CheckRequest(string code) {
            this._code = new Code(code);
            this._PCID = "";
        }

        public CheckRequest(string code, string PCID) {
            this._code = new Code(code);
            this._PCID = PCID;
        }

        /// <summary>
        /// Matched by OperationRequestFactory, which builds the request from the code field only.
        /// </summary>
        public override string GetHash()  {
            return "C";
        }
    }

    public class FindRequest : OperationRequest {
        public FindRequest() {
            this._code = new Code("");
            this._PCID = "";
        }

        public FindRequest(string code) {
            this._code = new Code(code);
            this._PCID = "";
        }

        public FindRequest(string code, string PCID) {
            this._code = new Code(code);
            this._PCID = PCID;
        }

        public override string GetHash() {
            return "F";
        }
    }

    /// <summary>
    /// Codes are joined with ':' after "Find;". Codes ["a","b"] give "Find;a:b". An empty list
    /// gives "Find;".
    /// </summary>
    public class FindResponse : OperationResponse {
        public List<string> Codes;
        public FindResponse() {
            Codes = new List<string>();
        }
        public override string ToString() {
            // When an error is attached, the error form "ERR:<type name>" is returned instead of
            // the code list.
            if (es == null) {
                string output = Hash() + RESPSEPARATOR;
                foreach (string code in Codes) {
                    output += code + VALSEPARATOR;
                }
                // Removes the ':' left after the last code.
                output = output.TrimEnd(VALSEPARATOR);
                return output;
            }
            return new ErrorResponse(es).ToString();
        }

        public static string Hash() {
            return "Find";
        }
    }

    public class LockRequest : OperationRequest {
        public LockRequest() { }

        public LockRequest(string code, string PCID) : base(code, PCID) { }

        public override string GetHash() {
            return "L";
        }
    }

    /// <summary>
    /// Carries no payload, only the tag and the separator.
    /// </summary>
    public class LockResponse : OperationResponse {
        public override string ToString() {
            return Hash() + RESPSEPARATOR;
        }

        public static string Hash() {
            return "Lock";
        }
    }

    /// <summary>
    /// Base for all requests: holds the code and PC id and writes "tag;code;PCID;". Because of the
    /// trailing separator, splitting "A;C;P;" yields four items, the last one empty.
    /// </summary>
    public class OperationRequest {
        protected Code _code;
        public Code code { get { return _code; } }
        protected string _PCID;
        public string PC { get { return _PCID; } }
        /// <summary>
        /// A mutable static string used for both writing and parsing. Changing it changes both at
        /// once, and every character in it acts as a separator when splitting.
        /// </summary>
        public static string SEPARATOR = ";";

        public OperationRequest(string code, string PCID) {
            this._code = new Code(code);
            this._PCID = PCID;
        }

        public OperationRequest(string code) {
            this._code = new Code(code);
            this._PCID = "";
        }

        public OperationRequest(){
            this._code = new Code("");
            this._PCID = "";
        }

        /// <summary>
        /// An empty tag, so a NullRequest encodes as ";code;PCID;".
        /// </summary>
        public virtual string GetHash() {
            return "";
        }
        
        public override string ToString() {
            return 
                this.GetHash() + SEPARATOR + _code + SEPARATOR + _PCID + SEPARATOR;
        }
    }

    /// <summary>
    /// Returned by the factories for empty, short or unrecognised input, so callers test the type
    /// instead of catching an exception.
    /// </summary>
    public class NullRequest : OperationRequest {
        public NullRequest(): base() { }
    }

    public class OperationRequestFactory {
        /// <summary>
        /// Parses the text form back into a typed request.
        /// </summary>
        public static OperationRequest Create(string val) {
            if (val.Length == 0) {
                return new NullRequest();
            }

            string[] input = val.Split(OperationRequest.SEPARATOR.ToCharArray());

            // Fewer than three fields gives NullRequest, which makes input[1] and input[2] safe to
            // read below.
            if (input.Length < 3) {
                return new NullRequest();
            }

            if (input[0].Equals((new ActivationRequest()).GetHash())) {
                ActivationRequest request = new ActivationRequest(input[1], input[2]);
                // "A;C;P;" splits into four items, so host becomes the empty fourth item.
                // "A;C;P;H;" gives host "H".
                if (input.Length > 3) {
                    request.host = input[3];
                }
                return request;
            } else if (input[0].Equals((new CheckRequest()).GetHash())) {
                // Only the code is taken, so the PCID of a check request stays "".
                return new CheckRequest(input[1]);
            } else if (input[0].Equals((new LockRequest()).GetHash())) {
                return new LockRequest(input[1], input[2]);
            } else if (input[0].Equals((new ReturnRequest()).GetHash())) {
                return new ReturnRequest(input[1], input[2]);
            } else {
                // Tags not tested above, such as F and S, also end up here.
                return new NullRequest();
            }
        }
    }

    /// <summary>
    /// XML form of a request: a Request root holding type, code and id elements, plus a host
    /// element for activations.
    /// </summary>
    public static class OperationRequestToXML {
        private static string LabRequest() { return "Request"; }
        private static string LabType() { return "type"; }
        private static string LabCode() { return "code"; }
        private static string LabID() { return "id"; }
        private static string LabHost() { return "host"; }

        public static void SaveAsXML(this OperationRequest request, string path) {
            XmlDocument doc = new XmlDocument();
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(docNode);

            XmlNode requestNode = doc.CreateElement(LabRequest());
            doc.AppendChild(requestNode);

            XmlNode typeNode = doc.CreateElement(LabType());
            typeNode.AppendChild(doc.CreateTextNode(request.GetHash()));
            requestNode.AppendChild(typeNode);

            XmlNode codeNode = doc.CreateElement(LabCode());
            codeNode.AppendChild(doc.CreateTextNode(request.code.ToString()));
            requestNode.AppendChild(codeNode);

            XmlNode IDNode = doc.CreateElement(LabID());
            IDNode.AppendChild(doc.CreateTextNode(request.PC));
            requestNode.AppendChild(IDNode);

            // Only activation requests get a host element. Read defaults it to "" when the element
            // is absent.
            if (request is ActivationRequest) {
                ActivationRequest _request = (ActivationRequest)request;
                XmlNode HOSTNode = doc.CreateElement(LabHost());
                HOSTNode.AppendChild(doc.CreateTextNode(_request.host));
                requestNode.AppendChild(HOSTNode);
            }

            // XmlDocument.Save replaces any existing file at the path.
            doc.Save(path);
        }

        public static OperationRequest Read(string path) {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // while loading.
            doc.XmlResolver = null;
            doc.Load(path);
            // GetElementsByTagName searches the whole document, and only the first Request element
            // is used.
            XmlNodeList nodes = doc.GetElementsByTagName(LabRequest());
            if (nodes.Count == 0)
                throw new InvalidOfflineOperationFile();
            XmlNode _req = nodes[0];
            if (!_req.HasChildNodes)
                throw new InvalidOfflineOperationFile();
            XmlNode node = _req.FirstChild;
            string type = "";
            string code = "";
            string ID = "";
            string HOST = "";
            // Child order does not matter and unknown elements are skipped. If an element repeats,
            // the last one wins.
            while (node != null) {
                string name = node.Name;
                string val = node.InnerText;

                if (name.Equals(LabType())) {
                    type = val;
                } else if (name.Equals(LabCode())) {
                    code = val;
                } else if (name.Equals(LabID())) {
                    ID = val;
                } else if (name.Equals(LabHost())) {
                    HOST = val;
                }
                node = node.NextSibling;
            }
            // Type, code and id are required. Host is optional.
            if (type.Length == 0)
                throw new InvalidOfflineOperationFile();
            if (code.Length == 0)
                throw new InvalidOfflineOperationFile();
            if (ID.Length == 0)
                throw new InvalidOfflineOperationFile();
            // Only activation and return requests can be read from a file. Any other tag gives
            // NullRequest.
            if (type.Equals((new ActivationRequest()).GetHash())) {
                return new ActivationRequest(code, ID) { host = HOST };
            } else if (type.Equals((new ReturnRequest()).GetHash())) {
                return new ReturnRequest(code, ID);
            } else {
                return new NullRequest();
            }
        }
    }

    /// <summary>
    /// Fields shared by all responses. After an XML read, code and PCID hold digests rather than
    /// the plain values.
    /// </summary>
    public class OperationResponse {
        public string code { get; set; }
        public string PCID { get; set; }
        private DBOperationStatus _status;
        /// <summary>
        /// Read-only here. Its text goes into the status element and into the OH digest input.
        /// </summary>
        public DBOperationStatus status { get { return _status; } }

        /// <summary>
        /// A non-null value marks the response as an error. Find and error responses then encode
        /// the exception type instead of data.
        /// </summary>
        public Exception es;

        /// <summary>
        /// RESPSEPARATOR splits fields. VALSEPARATOR splits a label from its value, or items within
        /// a list.
        /// </summary>
        public const char RESPSEPARATOR = ';';
        public const char VALSEPARATOR = ':';
    }

    public enum DBOperationStatus {
        IsOk, eAlreadyActivated, eInvalidCode, eDBOperationError
    }

    /// <summary>
    /// Sets es so that any check on es treats it as a failure.
    /// </summary>
    public class NullResponse : OperationResponse {
        public NullResponse() {
            es = new Exception();
        }
    }

    public class ErrorResponse : OperationResponse {
        public ErrorResponse(Exception error) : base() {
            es = error;
        }

        public static string Hash() {
            return "ERR";
        }

        public override string ToString() {
            // Produces "ERR:" followed by the full type name, which OperationResponseFactory reads
            // back from index 4.
            return Hash() + VALSEPARATOR + es.GetType().ToString();
        }
    }

    public enum DBStates {
        Unknown, Free, Activated, Updated, Locked
    };

    /// <summary>
    /// Text form is "Check;State:&lt;state&gt;", followed by ";AD:&lt;timestamp&gt;" only when a
    /// first-activation date is set.
    /// </summary>
    public class CheckResponse : OperationResponse {
        public DBStates _state;
        public DateTime _firstActivation;
        public override string ToString() {
            string _stateTxt = _state.ToString();
            // An attached error is thrown from ToString rather than encoded in the text.
            if (es != null)
                throw es;

            string outp =
                Hash() + RESPSEPARATOR +
                    Label() + VALSEPARATOR + _stateTxt;
            // A default DateTime means no activation date, so the AD field is left out.
            if (!_firstActivation.Equals(default(DateTime))) {
                outp += RESPSEPARATOR + ActivationDate() + VALSEPARATOR + new Library.TimeStamp(_firstActivation).ToString();
            }
            return outp;
        }

        static public string Hash() {
            return "Check";
        }
        static public string Label() {
            return "State";
        }
        static public string ActivationDate() {
            return "AD";
        }

        public string Host { get; set; }
        public string HostHash { get; set; }

        public CheckResponse(): base() {
            
        }
    }

    public class ResetResponse : OperationResponse {
        public static string Hash() {
            return "Reset"; 
        }
    }

    public class OperationResponseFactory {
        /// <summary>
        /// Turns response text back into a typed response. Empty text gives NullResponse.
        /// </summary>
        public static OperationResponse Create(string txt) {
            if (txt.Length == 0)
                return new NullResponse();
            // Error text is "ERR:" plus a type name. Substring(4) skips the colon and keeps the
            // name.
            if(txt.Substring(0,3).Equals(ErrorResponse.Hash())){
                string type = txt.Substring(4);
                ActivationError _ex;
                // These names map to local error classes. Any other name is resolved with
                // Type.GetType and built with its parameterless constructor.
                if (type.Equals("MySql.Data.MySqlClient.MySqlException")) {
                    _ex = new DBIsNotRuningError();
                } else if (type.Equals("License.ConectionError")) {
                    _ex = new ConectionError();
                } else if(type.Equals( "System.IO.FileNotFoundException")) {
                    _ex = new ConectionError();
                } else {
                    // An unknown name makes Type.GetType return null and CreateInstance throw. A
                    // type that is not an ActivationError fails the cast.
                    _ex = (ActivationError) Activator.CreateInstance(
                        Type.GetType(type)
                        );
                }
                return new ErrorResponse(_ex);
            }
            string[] arr = txt.Split(OperationResponse.RESPSEPARATOR);
            // The first field's part before ':' is the tag used to pick the response class.
            string[] hashStr = arr[0].Split(OperationResponse.VALSEPARATOR);

            // "Check;State:Activated" gives vals ["State","Activated"], so the state is Activated.
            // Any AD field is not read, so the date stays default.
            if (hashStr[0].Equals(CheckResponse.Hash())) {
                string [] vals = arr[1].Split(OperationResponse.VALSEPARATOR);
                string state = vals[1];
                return new CheckResponse() {
                    _state = encodeState(state)
                };
            } else if (hashStr[0].Equals(ActivationResponse.Hash())) {
                ActivationResponse response = new ActivationResponse();
                if(arr.Length > 1){
                    // "Activate;Date:T;" splits into ["Activate","Date:T",""]. The label matches,
                    // the prefix is removed, and "T" is parsed as the date.
                    if (arr[1].Split(OperationResponse.VALSEPARATOR)[0].Equals(ActivationResponse.DateLabel())) {
                        arr[1] = arr[1].Replace(ActivationResponse.DateLabel() + OperationResponse.VALSEPARATOR, "");
                        response.FirstActivation = new Library.TimeStamp(arr[1]).AsDate();
                    }
                }
                return response;
            } else if (hashStr[0].Equals(ReturnResponse.Hash())) {
                return new ReturnResponse();
            } else if (hashStr[0].Equals(FindResponse.Hash())) {
                FindResponse response = new FindResponse();
                // "Find;a:b" yields codes a and b. "Find;" yields an empty second field, so no
                // codes are added.
                if (arr.Length > 1 && !String.IsNullOrEmpty(arr[1])) {
                    string[] codes = arr[1].Split(OperationResponse.VALSEPARATOR);
                    foreach (string code in codes) {
                        response.Codes.Add(code);
                    }
                }
                return response;
            } else if (hashStr[0].Equals(LockResponse.Hash())) {
                return new LockResponse();
            } else {
                return new NullResponse();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the enum names written by CheckResponse. Any other
        /// text becomes Unknown.
        /// </summary>
        private static DBStates encodeState(string txt) {
            if (txt.Equals(DBStates.Free.ToString())) {
                return DBStates.Free;
            } else if (txt.Equals(DBStates.Activated.ToString())) {
                return DBStates.Activated;
            } else if (txt.Equals(DBStates.Locked.ToString())) {
                return DBStates.Locked;
            } else if (txt.Equals(DBStates.Updated.ToString())) {
                return DBStates.Updated;
            } else {
                return DBStates.Unknown;
            }
        }
    }

    /// <summary>
    /// Builds the XML file for one response and the request it answers. The document is an instance
    /// field, so SaveAsXML should run once per instance: a second call would add a second root to
    /// the same document.
    /// </summary>
    public class OperationResponseToXML {
        private OperationRequest _request;
        private string _path;
        private XmlNode RootNode;
        private OperationResponse _response;

        private static string LabResponse() { return "Response"; }
        private static string responseLab() { return "val"; }
        private static string statusLab() { return "status"; }
        private static string CodeLab() { return "CH"; }
        private static string PCLab() { return "PH"; }
        private static string CheckSummLab() { return "OH"; }
        private static string eLab() { return "ES"; }

        private XmlDocument doc = new XmlDocument();

        public OperationResponseToXML(OperationResponse response, OperationRequest request, string path) { 
            this._request = request; this._path = path;
            this._response = response;
        }

        /// <summary>
        /// header must run first because it creates RootNode, which the other steps append to. save
        /// runs last.
        /// </summary>
        public void SaveAsXML() {
            header();
            response();
            status();
            err();

            checkSumm();
            save();
        }

        private void response() {
            XmlNode responseNode = doc.CreateElement(responseLab());
            responseNode.AppendChild(doc.CreateTextNode(_response.ToString()));
            RootNode.AppendChild(responseNode);
        }

        private void status() {
            XmlNode statusNode = doc.CreateElement(statusLab());
            statusNode.AppendChild(doc.CreateTextNode(_response.status.ToString()));
            RootNode.AppendChild(statusNode);
        }

        /// <summary>
        /// The ES element is added only when an error is present. Read ignores it.
        /// </summary>
        private void err() {
            XmlNode esNode = doc.CreateElement(eLab());
            if (_response.es != null) {
                esNode.AppendChild(doc.CreateTextNode(_response.es.ToString()));
                RootNode.AppendChild(esNode);
            }
        }

        /// <summary>
        /// CH and PH hold digests of the request's code and PC id, not the plain values. OH is a
        /// digest over the response text and its status.
        /// </summary>
        private void checkSumm() {
            string _codeHashed = Library.UI_MD5.GetMD5(_request.code.ToString());
            XmlNode Codenode = doc.CreateElement(CodeLab());
            Codenode.AppendChild(doc.CreateTextNode(_codeHashed));
            RootNode.AppendChild(Codenode);

            string _PCHashed = Library.UI_MD5.GetMD5(_request.PC);
            XmlNode PCNode = doc.CreateElement(PCLab());
            PCNode.AppendChild(doc.CreateTextNode(_PCHashed));
            RootNode.AppendChild(PCNode);

            string OpHash = GetOPHash(_response.ToString(), _response.status.ToString());
            XmlNode OpNode = doc.CreateElement(CheckSummLab());
            OpNode.AppendChild(doc.CreateTextNode(OpHash));
            RootNode.AppendChild(OpNode);
        }

        /// <summary>
        /// Writer and reader must both build exactly this string, labels included, or every file
        /// will fail the comparison in Read.
        /// </summary>
        private static string GetOPHash(string response, string status) {
            return
                Library.UI_MD5.GetMD5(
                    ">>response: " + response + ">>status: " + status
                 );
        }

        private void save() {
            doc.Save(_path);
        }

        public void header() {
            XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            doc.AppendChild(docNode);

            RootNode = doc.CreateElement(LabResponse());
            doc.AppendChild(RootNode);
        }

        /// <summary>
        /// Reads a saved response, requires the val, status, CH, PH and OH elements, and compares
        /// the stored OH with a digest recomputed from val and status.
        /// </summary>
        public static OperationResponse Read(string path) {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            XmlNodeList nodes = doc.GetElementsByTagName(LabResponse());
            if (nodes.Count == 0)
                throw new InvalidOfflineOperationFile();
            XmlNode _req = nodes[0];
            if (!_req.HasChildNodes)
                throw new InvalidOfflineOperationFile();
            XmlNode node = _req.FirstChild;
            string res = "";
            string code = "";
            string status = "";
            string PC = "";
            string checkSumm = "";
            while (node != null) {
                string name = node.Name;
                string val = node.InnerText;

                if (name.Equals(responseLab())) {
                    res = val;
                } else if (name.Equals(CodeLab())) {
                    code = val;
                } else if (name.Equals(PCLab())) {
                    PC = val;
                } else if (name.Equals(statusLab())) {
                    status = val;
                } else if (name.Equals(CheckSummLab())) {
                    checkSumm = val;
                }
                node = node.NextSibling;
            }
            // Any missing or empty required element marks the file as invalid before parsing
            // starts.
            if (res.Length == 0 || 
                status.Length == 0 ||
                code.Length == 0 ||
                PC.Length == 0 ||
                checkSumm.Length == 0) {
                throw new InvalidOfflineOperationFile();
            }
            OperationResponse response = OperationResponseFactory.Create(res);
            // A saved error response is rethrown to the caller as its exception.
            if (response is ErrorResponse)
                throw response.es;
            if (response is ActivationResponse) {
                ActivationResponse _res = (ActivationResponse)response;
                // The digests are copied in so that ValidateTheCode and ValidatePCID can compare
                // them with digests of the local values.
                _res.code = code;
                _res.PCID = PC;
                // A val or status text edited after saving changes the recomputed digest, which
                // then fails to match OH.
                if (GetOPHash(res, status).Equals(checkSumm)) {
                    return _res;
                } else {
                    throw new CorruptedOfflineOperationFile();
                }
            } else if (response is ReturnResponse) {
                ReturnResponse _res = (ReturnResponse)response;
                _res.code = code;
                _res.PCID = PC;
                if (GetOPHash(res, status).Equals(checkSumm)) {
                    return _res;
                } else {
                    throw new CorruptedOfflineOperationFile();
                }
            } else
                throw new NullResponseError();
        }
    }

    public static class OperationResponseAsXML {
        /// <summary>
        /// Extension wrapper, so a response can be saved with a single call next to its request.
        /// </summary>
        public static void SaveAsXML(this OperationResponse response, OperationRequest request, string path) {
            new OperationResponseToXML(response, request, path).SaveAsXML();
        }
    }

    public class ResetRequest : OperationRequest {
        public ResetRequest(string code)
            : base(code) {
        }

        /// <summary>
        /// Not matched by either factory here.
        /// </summary>
        public override string GetHash() {
            return "S";
        }
    }

    /// <summary>
    /// Common base for failures when returning a licence.
    /// </summary>
    public class ReturnError : Exception {

    }

    public class ReturnNotActiveCode : ReturnError {
    }

    public class CannotReturnTestLicense : ReturnError {
    }
    
    public class CannotReturnUnknownCode : ReturnError {
    }

    /// <summary>
    /// The tag "R" is accepted both by the text factory and by the XML reader.
    /// </summary>
    public class ReturnRequest : OperationRequest {
        public ReturnRequest() : base() {
        }

        public ReturnRequest(string code) : base(code) { }
        public ReturnRequest(string code, string PCID) : base(code, PCID) { }

        public override string GetHash() {
            return "R";
        }
    }

    public class ReturnResponse : OperationResponse {
        public override string ToString() {
            // Carries no payload, only the tag and the separator.
            return Hash() + RESPSEPARATOR;
        }

        public static string Hash() {
            return "Return";
        }
    }

    public enum States {
        Free, Activated, Error
    }

    /// <summary>
    /// Common base for licence update failures.
    /// </summary>
    public class UpdateError : Exception {
    }

    public class SelectTheCodeToInsertInDB : UpdateError {
    }

    public class FailedToUpdate1LicenseWith2Licences : UpdateError {
    }

    public class FailedToUpdateByEmptyCode : UpdateError {
    }

    public class FailedToUpdateByInvalidCode : UpdateError {
    }

    public class FailedToUpdateInvalidLicense : UpdateError {
    }
}
