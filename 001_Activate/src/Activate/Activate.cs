/*
 * Defines the text and XML messages exchanged for license operations: requests for activation,
 * check, find, lock, reset and return, and the matching responses. Each request writes itself as a
 * semicolon-joined line that starts with a one-letter type tag, and OperationRequestFactory splits
 * that line back apart. Each response writes a word tag followed by LABEL:value fields, and
 * OperationResponseFactory dispatches on that tag. For offline use, OperationRequestToXML and
 * OperationResponseToXML store these lines in XML files; the response file also carries MD5 hashes
 * of the request's code and PC ID, plus a hash over the response text and status. Reading a
 * response file rebuilds the response and checks that hash, and the validator extensions then
 * compare the code, the PC ID and the expiry.
 */
namespace Activate {
  /// <summary>
  /// Activation request tagged "A". Its version defaults to DEFAULTVERSION, so unless a caller
  /// passes an empty version, its serialized line ends with a version field.
  /// </summary>
  public class ActivationRequest : OperationRequest {
    public ActivationRequest( string code = "" , string PCID = "" , string h = "" , string ver = DEFAULTVERSION ) : base( code , PCID , h , ver ) {
    }
    /// <summary>
    /// OperationRequestFactory and OperationRequestToXML.Read compare a line's or file's type
    /// against this tag, taken from a freshly built instance.
    /// </summary>
    public override string GetHash () {
      return "A";
    }
  }
  /// <summary>
  /// Serialized as "Activate;Date:&lt;timestamp&gt;;STATE:&lt;state&gt;;" with a trailing
  /// separator. Create reads that same layout back by position.
  /// </summary>
  public class ActivationResponse : OperationResponse {
    public States LicenseState;
    public const string DATELABEL = "Date";
    public const string STATELABEL = "STATE";
    public ActivationResponse ( DBOperationStatus DBstat , States licState ) : base ( "" , DBstat ) {
      LicenseState = licState;
    }
    public ActivationResponse () : base ( "" , DBOperationStatus.IsOk ) {
      LicenseState = States.Unknown;
    }
    /// <summary>
    /// Derives the status from the license state: Activated gives eAlreadyActivated and any other
    /// state gives IsOk, so the eNotInitializedYet set by the chained constructor is always
    /// overwritten.
    /// </summary>
    public ActivationResponse ( States licState , System.DateTime firstActivation ) : this ( DBOperationStatus.eNotInitializedYet , licState ) {
      if ( licState == States.Activated ) {
        status = DBOperationStatus.eAlreadyActivated;
      }
      else {
        status = DBOperationStatus.IsOk;
      }
      FirstActivation = firstActivation;
    }
    public System.DateTime FirstActivation {
      get;
      set;
    }
    public override string ToString () {
      // Field order matters because Create reads fields 0, 1 and 2 by index. For example, an
      // Activated response dated D yields "Activate;Date:" + TimeStamp(D) + ";STATE:Activated;".
      return Hash() + RESPSEPARATOR + DATELABEL + VALSEPARATOR + new Library.TimeStamp( FirstActivation ) + RESPSEPARATOR + STATELABEL + VALSEPARATOR + LicenseState.ToString () + RESPSEPARATOR;
    }
    public static string Hash () {
      return "Activate";
    }
    /// <summary>
    /// Parses the ToString layout by position: field 0 must carry the Activate tag, field 1 the
    /// date and field 2 the state. A wrong tag returns an Unknown response with eNotInitializedYet
    /// instead of throwing.
    /// </summary>
    public static ActivationResponse Create ( string txt ) {
      System.DateTime firstActivation = default( System.DateTime );
      string[] responseList = txt.Split ( RESPSEPARATOR );
      string[] hashList = responseList[0].Split ( VALSEPARATOR );
      if ( ! hashList[0].Equals( Hash() ) ) {
        return new ActivationResponse ( DBOperationStatus.eNotInitializedYet , States.Unknown );
      }
      string[] dateList = responseList[1].Split ( VALSEPARATOR );
      if ( dateList[0].Equals( DATELABEL ) ) {
        // Strips only the "Date:" prefix rather than taking dateList[1], so any ':' inside the
        // timestamp text stays intact for TimeStamp to parse.
        responseList[1] = responseList[1].Replace ( DATELABEL + VALSEPARATOR , "" );
        firstActivation = new Library.TimeStamp ( responseList[1] ).AsDate ();
      }
      // A missing STATE label or an unrecognized state name leaves Unknown. The state-and-date
      // constructor then sets the status to IsOk.
      States licState = States.Unknown;
      string[] stList = responseList[2].Split ( VALSEPARATOR );
      if ( stList[0].Equals( STATELABEL ) ) {
        if ( string.Equals( stList[1] , States.Free.ToString () ) ) {
          licState = States.Free;
        }
        else if ( string.Equals( stList[1] , States.Activated.ToString () ) ) {
          licState = States.Activated;
        }
        else if ( string.Equals( stList[1] , States.Error.ToString () ) ) {
          licState = States.Error;
        }
        else if ( string.Equals( stList[1] , States.Unknown.ToString () ) ) {
          licState = States.Unknown;
        }
      }
      return new ActivationResponse ( licState , firstActivation );
    }
  }
  public static class ActivationResponseValidator {
    /// <summary>
    /// Checks a response read from an offline file against the caller's plain code. The response's
    /// code holds the MD5 hash read from the CH element, so the caller's code is hashed before the
    /// comparison.
    /// </summary>
    public static void ValidateTheCode ( this ActivationResponse response , string code ) {
      string md = Library.UI_MD5.GetMD5 ( code );
      if ( ! response.code.Equals ( md ) ) {
        throw new IncompatibleCodeError ();
      }
      // Only time-boxed licenses can expire: the license period is added to the first activation
      // date and compared with local time. For example, a first activation on day 0 with a 30-day
      // period throws once the clock passes day 30 at the same time of day.
      License.TimeLicComponent timeComp = new License.CodeExploded ( code ).GetTime ();
      if ( timeComp is License.TimeBoxedLic ) {
        System.TimeSpan timeSpan = ((License.TimeBoxedLic)timeComp).getLicensePeriod ();
        if ( ( response.FirstActivation + timeSpan ) < System.DateTime.Now ) {
          throw new License.LicenseExpiredError ();
        }
      }
    }
    /// <summary>
    /// Same hash comparison as for the code, applied to the PH element's value against the MD5 of
    /// the caller's PC ID.
    /// </summary>
    public static void ValidatePCID ( this ActivationResponse response , string PCID ) {
      if ( ! response.PCID.Equals ( Library.UI_MD5.GetMD5 ( PCID ) ) ) {
        throw new IncompatiblePCIDError ();
      }
    }
  }
  /// <summary>
  /// Check request tagged "C". Constructors without a version argument leave host and version
  /// empty, while the code-and-PC constructor defaults the version to DEFAULTVERSION.
  /// </summary>
  public class CheckRequest : OperationRequest {
    public CheckRequest () : base ( "" , "" , "" , "" ) {
    }
    public CheckRequest ( string code ) : base ( code , "" , "" , "" ) {
    }
    public CheckRequest ( string code , string PCID , string v = DEFAULTVERSION) : base ( code , PCID , "" , v ) {
    }
    public override string GetHash () {
      return "C";
    }
    /// <summary>
    /// Parses the line written by ToString: field 1 is the code, 2 the PC ID, 3 the host and an
    /// optional field 4 the version; field 0 is not checked here. Because the two-argument
    /// constructor defaults the version, a line with no version field still yields DEFAULTVERSION.
    /// </summary>
    public static CheckRequest Create ( string request ) {
      string[] list = request.Split ( OperationRequest.SEPARATOR.ToCharArray () );
      string code = list[1];
      string PC = list[2];
      string host = list[3] ;
      var result = new CheckRequest ( code , PC );
      result.host = host;
      if (list.Length > 4) {
        result.version = list[4];
      }
      return result;
    }
  }
  /// <summary>
  /// Sets the code and PC ID directly after the base constructor has built them from empty strings.
  /// Host and version stay empty, so ToString omits the version field.
  /// </summary>
  public class FindRequest : OperationRequest {
    public FindRequest () : base ( "" , "" , "" , "" ) {
      _code = new License.Code ( "" );
      _PCID = "";
    }
    public FindRequest ( string code ) : base ( "" , "" , "" , "" ) {

      _code = new License.Code ( code );
      _PCID = "";
    }
    public FindRequest ( string code , string PCID ) : base ( "" , "" , "" , "" ) {
      _code = new License.Code ( code );
      _PCID = PCID;
    }
    public override string GetHash () {
      return "F";
    }
  }
  /// <summary>
  /// Serialized as "Find;code1:code2:..." or, when an exception is attached, in the ERR form.
  /// </summary>
  public class FindResponse : OperationResponse {
    public System.Collections.Generic.List<string> Codes;
    public FindResponse () {
      Codes = new System.Collections.Generic.List<string> ();
    }
    public override string ToString () {
      string rec;
      if ( es == null ) {
        rec = Hash() + RESPSEPARATOR;
        foreach ( string code in Codes ) {
          rec += ( code + VALSEPARATOR );
        }
        // TrimEnd removes the ':' added after the last code. With no codes the result is just
        // "Find;", which the response factory reads back as an empty list.
        rec = rec.TrimEnd ( VALSEPARATOR );
        return rec;
      }
      // With an exception attached, the whole text is replaced by the ERR form, and the response
      // factory turns that form back into an ErrorResponse.
      rec = new ErrorResponse ( es ).ToString();
      return rec;
    }
    public static string Hash () {
      return "Find";
    }
  }
  /// <summary>
  /// Lock request tagged "L". Host and version are empty, so it serializes as
  /// "L;&lt;code&gt;;&lt;pc&gt;;" with no version field.
  /// </summary>
  public class LockRequest : OperationRequest {
    public LockRequest () : base ( "" , "" , "" , "" ) {
    }
    public LockRequest ( string code , string PCID ) : base ( code , PCID , "" , "" ) {
    }
    public override string GetHash () {
      return "L";
    }
  }
  /// <summary>
  /// Serialized as just the tag and a separator, "Lock;", which the response factory maps back to a
  /// new LockResponse.
  /// </summary>
  public class LockResponse : OperationResponse {
    public override string ToString () {
      return Hash() + RESPSEPARATOR;
    }
    public static string Hash () {
      return "Lock";
    }
    public LockResponse () {
    }
  }
  /// <summary>
  /// Common base for the errors raised while reading or validating offline operation files, so
  /// callers can catch all of them with one handler.
  /// </summary>
  public class OfflineOperationError : System.Exception {
    public OfflineOperationError () {
    }
  }
  public class InvalidOfflineOperationFile : OfflineOperationError {
    public InvalidOfflineOperationFile () {
    }
  }
  public class IncompatibleCodeError : OfflineOperationError {
    public IncompatibleCodeError () {
    }
  }
  public class IncompatiblePCIDError : OfflineOperationError {
    public IncompatiblePCIDError () {
    }
  }
  public class CorruptedOfflineOperationFile : OfflineOperationError {
    public CorruptedOfflineOperationFile () {
    }
  }
  /// <summary>
  /// Base for all requests. The text form is "tag;code;PCID;host", followed by ";version" only when
  /// the version is non-empty.
  /// </summary>
  public class OperationRequest {
    public const string DEFAULTVERSION = "2025.1";
    /// <summary>
    /// Readers split on SEPARATOR.ToCharArray(), so each character of this string acts as a
    /// separator on its own.
    /// </summary>
    public static string SEPARATOR = ";";
    protected License.Code _code;
    protected string _PCID;
    public string host;
    public string version;
    public License.Code code {
      get {
        return _code;
      }
    }
    public string PC {
      get {
        return _PCID;
      }
    }
    /// <summary>
    /// version is expected to be non-null, because ToString reads its Length.
    /// </summary>
    public OperationRequest ( string code = "" , string PCID = "" , string h = "" , string v = "" ) {
      _code = new License.Code ( code );
      _PCID = PCID;
      host  = h;
      version = v;
    }
    /// <summary>
    /// The base tag is empty, so a NullRequest serializes with an empty first field that no factory
    /// branch matches.
    /// </summary>
    public virtual string GetHash () {
      return "";
    }
    public override string ToString () {
      // The code goes through License.Code's own string conversion. For example, a return request
      // with an empty host gives "R;<code>;<pc>;;" followed by DEFAULTVERSION.
      string val = GetHash() + SEPARATOR + _code + SEPARATOR + _PCID + SEPARATOR + host;
      if ( version.Length > 0 ) {
        val += SEPARATOR + version;
      }
      return val;
    }
  }
  public class NullRequest : OperationRequest {
    public NullRequest () : base ( "" , "" , "" , "" ) {
    }
  }
  public class OperationRequestFactory {
    /// <summary>
    /// Rebuilds a request from its text line by comparing field 0 with the tag of a freshly built
    /// instance of each type. Empty text, fewer than three fields or an unknown tag yield a
    /// NullRequest rather than an exception.
    /// </summary>
    public static OperationRequest Create ( string val ) {
      if ( val.Length == 0 ) {
        return new NullRequest ();
      }

      string[] valList = val.Split ( OperationRequest.SEPARATOR.ToCharArray () );
      if ( valList.Length < 3 ) {
        return new NullRequest ();
      }
      else if ( valList[0].Equals ( ( new ActivationRequest () ).GetHash () ) ) {
        var result =  new ActivationRequest ( valList[1] , valList[2] );
        if (valList.Length > 3) {
          result.host = valList[3];
        }
        return result;
      }
      else if ( valList[0].Equals ( ( new CheckRequest () ).GetHash () ) ) {
        return CheckRequest.Create ( val );
      }
      else if ( valList[0].Equals ( ( new LockRequest () ).GetHash () ) ) {
        return new LockRequest ( valList[1] , valList[2] );
      }
      else if ( valList[0].Equals ( ( new ReturnRequest () ).GetHash () ) ) {
        return new ReturnRequest ( valList[1] , valList[2] );
      }
      else {
        return new NullRequest ();
      }
    }
  }
  /// <summary>
  /// Stores a request as a &lt;Request&gt; element with type, code, id and version children, plus a
  /// host child for activation requests only.
  /// </summary>
  public static class OperationRequestToXML {
    private static string LabRequest () {
      return "Request";
    }
    private static string LabType () {
      return "type";
    }
    private static string LabCode () {
      return "code";
    }
    private static string LabID () {
      return "id";
    }
    private static string LabHost () {
      return "host";
    }
    private static string LabVer () {
      return "version";
    }
    public static void SaveAsXML ( this OperationRequest request , string path ) {
      System.Xml.XmlDocument doc = new System.Xml.XmlDocument ();
      System.Xml.XmlNode dec = doc.CreateXmlDeclaration ( "1.0" , "UTF-8" , null );
      doc.AppendChild ( dec );
      System.Xml.XmlNode requestNode = doc.CreateElement ( LabRequest () );
      doc.AppendChild ( requestNode );

      // type
      System.Xml.XmlNode typeNode = doc.CreateElement ( LabType () );
      typeNode.AppendChild ( doc.CreateTextNode ( request.GetHash () ) );
      requestNode.AppendChild ( typeNode );

      // code
      System.Xml.XmlNode codeNode = doc.CreateElement ( LabCode () );
      codeNode.AppendChild ( doc.CreateTextNode ( request.code.ToString () ) );
      requestNode.AppendChild ( codeNode );

      // PC
      System.Xml.XmlNode PCNode = doc.CreateElement ( LabID () );
      PCNode.AppendChild ( doc.CreateTextNode ( request.PC ) );
      requestNode.AppendChild ( PCNode );

      // version
      System.Xml.XmlNode VnNode = doc.CreateElement ( LabVer () );
      VnNode.AppendChild ( doc.CreateTextNode ( request.version ) );
      requestNode.AppendChild ( VnNode );
      
      // Only activation requests write the host, although Read accepts a host element for any
      // type.
      if ( request is ActivationRequest ) {
        // host
        System.Xml.XmlNode hostNode = doc.CreateElement ( LabHost () );
        hostNode.AppendChild ( doc.CreateTextNode ( request.host ) );
        requestNode.AppendChild ( hostNode );
      }
      // saving document
      doc.Save ( path );
    }
    /// <summary>
    /// Reads the first &lt;Request&gt; element in the file. A missing type, code or id element
    /// throws InvalidOfflineOperationFile. Only activation and return types are rebuilt, and any
    /// other tag gives a NullRequest.
    /// </summary>
    public static OperationRequest Read ( string path ) {
      System.Xml.XmlDocument doc = new System.Xml.XmlDocument ();
      // A null XmlResolver stops XmlDocument from resolving external DTDs or entities that the
      // file refers to.
      doc.XmlResolver = null;
       // Load the XmlDocument with the XML.
       doc.Load( path );
      System.Xml.XmlNodeList nodeList = doc.GetElementsByTagName ( LabRequest () );
      if ( nodeList.Count == 0 ) {
        throw new InvalidOfflineOperationFile ();
      }
      System.Xml.XmlNode reqNode = nodeList[0];
      if ( ! reqNode.HasChildNodes ){
        throw new InvalidOfflineOperationFile ();
      }
      System.Xml.XmlNode childNode = reqNode.FirstChild;
      string val = "";
      string codeVal = "";
      string PCVal = "";
      string hostVal = "";
      string versionVal = "";

      // Walks only the direct children and matches them by exact element name. Unknown names are
      // ignored, and a repeated name keeps its last value.
      while ( childNode != null ) {
        string name = childNode.Name;
        string nodeVal = childNode.InnerText;
        if ( name.Equals( LabType() ) ) {
          val = nodeVal;
        }
        else if ( name.Equals( LabCode() ) ) {
          codeVal = nodeVal;
        }
        else if ( name.Equals( LabID() ) ) {
          PCVal = nodeVal;
        }
        else if ( name.Equals( LabHost() ) ) {
          hostVal = nodeVal;
        }
        else if ( name.Equals( LabVer() ) ) {
          versionVal = nodeVal;
        }
        childNode = childNode.NextSibling;
      }
      
      if ( val.Length == 0 ) {
        throw new InvalidOfflineOperationFile ();
      }
      
      if ( codeVal.Length == 0 ) {
        throw new InvalidOfflineOperationFile ();
      }
      
      if ( PCVal.Length == 0 ) {
        throw new InvalidOfflineOperationFile ();
      }

      if ( val.Equals( ( new ActivationRequest () ).GetHash () ) ) {
        // An absent version element passes an empty version here instead of the constructor
        // default, so the rebuilt request serializes without a version field.
        return new ActivationRequest ( codeVal , PCVal , hostVal , versionVal );
      }
      else if ( val.Equals( ( new ReturnRequest () ).GetHash() ) ) {
        return new ReturnRequest ( codeVal , PCVal , hostVal , versionVal );
      }
      else {
        return new NullRequest ();
      }
    }
  }
  public class OperationResponse {
    /// <summary>
    /// When set, es marks the response as failed: FindResponse and CheckResponse change their text
    /// form because of it, and the XML writer adds an ES element.
    /// </summary>
    public System.Exception es;
    public const char RESPSEPARATOR = ';';
    public const char VALSEPARATOR = ':';
    public DBOperationStatus status;
    /// <summary>
    /// After an offline file is read, code and PCID hold the CH and PH values, which the writer
    /// fills with MD5 hashes; the validator extensions compare against these.
    /// </summary>
    public string code {
      get;
      set;
    }
    public string PCID {
      get;
      set;
    }
    public OperationResponse ( string c , DBOperationStatus stat ) {
      code = c;
      status = stat;
    }
    public OperationResponse () {
      code = "";
      status = DBOperationStatus.eNotInitializedYet;
    }
  }
  /// <summary>
  /// Carries a plain Exception, so anything that tests es treats it as a failed response.
  /// </summary>
  public class NullResponse : OperationResponse {
    public NullResponse () {
      es = new System.Exception ();
    }
  }
  /// <summary>
  /// Text form is "ERR:&lt;full type name&gt;". The response factory reads it back by taking
  /// everything after the fourth character.
  /// </summary>
  public class ErrorResponse : OperationResponse {
    public ErrorResponse ( System.Exception error ) {
      es = error;
    }
    public static string Hash () {
      return "ERR";
    }
    public override string ToString () {
      return Hash() + VALSEPARATOR + es.GetType().ToString();
    }
  }
  /// <summary>
  /// When _firstActivation is never assigned, it keeps default(DateTime), which ToString treats as
  /// "no date".
  /// </summary>
  public class CheckResponse : OperationResponse {
    public DBStates _state;
    public System.DateTime _firstActivation;
    public CheckResponse () {
      _state = DBStates.Unknown;
    }
    /// <summary>
    /// A null firstActivation leaves the date at its default, so the text form omits the AD field.
    /// </summary>
    public CheckResponse ( string code , DBOperationStatus dbStatus , DBStates state , System.DateTime? firstActivation ) : base ( code , dbStatus ) {
      _state = state;
      if ( firstActivation.HasValue ) {
        _firstActivation = firstActivation.Value;
      }

    }
    public CheckResponse ( string code , System.Exception es ) : base ( code , DBOperationStatus.eDBOperationError ) {
      this.es = es;
    }
    /// <summary>
    /// Throws the attached exception instead of producing text. Otherwise it writes
    /// "Check;State:&lt;state&gt;" and appends ";AD:&lt;timestamp&gt;" only when an activation date
    /// was set.
    /// </summary>
    public override string ToString () {
      string stateTxt = _state.ToString ();
      if ( es != null ) {
        throw es;
      }
      string rec = Hash() + RESPSEPARATOR + Label() + VALSEPARATOR + stateTxt;
      if ( ! _firstActivation.Equals( new System.DateTime() ) ) {
        rec  = rec + RESPSEPARATOR + ActivationDate () + VALSEPARATOR + new Library.TimeStamp ( _firstActivation );
      }

      return rec;
    }
    /// <summary>
    /// Used for unknown codes: status eInvalidCode, state Unknown and no activation date.
    /// </summary>
    public static CheckResponse InvalidCodeResponse ( string code ) {
      return new CheckResponse ( code , DBOperationStatus.eInvalidCode , DBStates.Unknown , null );
    }
    public static string Hash () {
      return "Check";
    }
    public static string Label () {
      return "State";
    }
    public static string ActivationDate () {
      return "AD";
    }
    public string Host {
      get;
      set;
    }
    public string HostHash {
      get;
      set;
    }
  }
  public class ResetResponse : OperationResponse {
    public static string Hash () {
      return "Reset";
    }
    public ResetResponse () {
    }
  }
  public class OperationResponseFactory {
    /// <summary>
    /// Turns a response line back into an object by its leading tag. Empty text gives a
    /// NullResponse, text starting with ERR becomes an ErrorResponse carrying a newly built
    /// exception, and other tags are split on ';' and ':' and dispatched. An unrecognized tag gives
    /// a NullResponse.
    /// </summary>
    public static OperationResponse Create ( string txt ) {
      if ( txt.Length == 0 ) {
        return new NullResponse ();
      }
      else if ( txt.Substring ( 0 , 3 ).Equals( ErrorResponse.Hash() ) ) {
        // Skips "ERR:", which is three tag characters plus the ':' separator, leaving the full
        // type name written by ErrorResponse.ToString.
        string typeName = txt.Substring ( 4 );
        License.ActivationError ex;
        // A few type names map to fixed license errors: the MySQL client exception becomes
        // License.DBIsNotRuningError, and both License.ConectionError and FileNotFoundException
        // become License.ConectionError.
        if ( typeName.Equals ( "MySql.Data.MySqlClient.MySqlException" ) ) {
          ex = new License.DBIsNotRuningError ();
        }
        else if ( typeName.Equals ( "License.ConectionError" ) ) {
          ex = new License.ConectionError ();
        }
        else if ( typeName.Equals ( "System.IO.FileNotFoundException" ) ) {
          ex = new License.ConectionError ();
        }
        else if ( typeName.Equals ( "License.CodeUnknownError" ) ) {
          ex = new License.CodeUnknownError ();
        }
        else {
          // Any other name is created by reflection through its parameterless constructor and cast
          // to License.ActivationError. The named type must therefore be found by Type.GetType,
          // have such a constructor and derive from that class, or this line throws.
          ex =  (License.ActivationError)System.Activator.CreateInstance (System.Type.GetType ( typeName ) );
        }
        return new ErrorResponse ( ex );
      }
 
      string[] responseList = txt.Split ( OperationResponse.RESPSEPARATOR );
      string[] hashList = responseList[0].Split ( OperationResponse.VALSEPARATOR );
      // Takes the text after the ':' of the second field. For example, "Check;State:Locked" gives
      // DBStates.Locked through encodeState.
      if ( hashList[0].Equals ( CheckResponse.Hash() ) ) {
        string[] stateList = responseList[1].Split ( OperationResponse.VALSEPARATOR );
        string stateTxt = stateList[1];
        return new CheckResponse () {
          _state = encodeState ( stateTxt ),
        };
      }
      else if ( hashList[0].Equals ( ActivationResponse.Hash() ) ) {
        return ActivationResponse.Create ( txt );
      }
      else if ( hashList[0].Equals ( ReturnResponse.Hash() ) ) {
        return ReturnResponse.Create ( txt );
      }
      else if ( hashList[0].Equals ( FindResponse.Hash() ) ) {
        var findResponse = new FindResponse();
        // Requires a non-empty second field, so "Find;" yields an empty list rather than one empty
        // code.
        if (responseList.Length > 1 && !string.IsNullOrEmpty(responseList[1])) {
          var codes = responseList[1].Split(OperationResponse.VALSEPARATOR);
          foreach(string code in codes) {
            findResponse.Codes.Add(code);
          } 
        }
        return findResponse;
      }
      else if ( hashList[0].Equals ( LockResponse.Hash() ) ) {
        return new LockResponse();
      }
      else {
        return new NullResponse ();
      }
    }
    /// <summary>
    /// Matches the enum member names exactly and case-sensitively. For example, "Updated" gives
    /// Updated, while "updated" or any unlisted text gives Unknown.
    /// </summary>
    private static DBStates encodeState ( string txt ) {
      if ( txt.Equals( DBStates.Free.ToString() ) ) {
        return DBStates.Free;
      }
      else if ( txt.Equals( DBStates.Activated.ToString() ) ) {
        return DBStates.Activated;
      }
      else if ( txt.Equals( DBStates.Locked.ToString() ) ) {
        return DBStates.Locked;
      }
      else if ( txt.Equals( DBStates.Updated.ToString() ) ) {
        return DBStates.Updated;
      }
      else {
        return DBStates.Unknown;
      }
    }
  }
  /// <summary>
  /// Writes one response file from a response and the request it answers. All steps share the
  /// instance's XmlDocument and RootNode.
  /// </summary>
  public class OperationResponseToXML {
    private OperationRequest _request;
    private System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
    private string _path;
    private System.Xml.XmlNode RootNode;
    private OperationResponse _response;
    private static string LabResponse () {
      return "Response";
    }
    private static string responseLab () {
      return "val";
    }
    private static string statusLab () {
      return "status";
    }
    private static string CodeLab () {
      return "CH";
    }
    private static string PCLab () {
      return "PH";
    }
    private static string CheckSummLab () {
      return "OH";
    }
    private static string eLab () {
      return "ES";
    }
    public OperationResponseToXML ( OperationResponse response , OperationRequest request , string path ) {
      _request = request;
      _path = path;
      _response = response;
    }
    /// <summary>
    /// header must run first because it creates RootNode, which every later step appends to. Then
    /// come the response text, the status, an optional error, the three hashes and finally the
    /// write to _path.
    /// </summary>
    public void SaveAsXML () {
      header ();
      response();
      status();
      err();
      checkSumm();
      save();
    }
    private void response() {
      System.Xml.XmlNode ResponseNode = doc.CreateElement ( responseLab () );
      ResponseNode.AppendChild ( doc.CreateTextNode ( _response.ToString() ) );
      RootNode.AppendChild ( ResponseNode );
    }

    private void status() {      
      System.Xml.XmlNode StatusNode = doc.CreateElement ( statusLab () );
      StatusNode.AppendChild ( doc.CreateTextNode ( _response.status.ToString() ) );
      RootNode.AppendChild ( StatusNode );
    }

    private void err() {
      System.Xml.XmlNode esNode = doc.CreateElement ( eLab () );
      // The ES element is always created but is attached only when an exception is present. Read
      // never looks at it.
      if ( _response.es != null ) {
        esNode.AppendChild ( doc.CreateTextNode ( _response.es.ToString() ) );
        RootNode.AppendChild ( esNode );
      }
    }
 
    /// <summary>
    /// CH and PH hold MD5 hashes of the request's code and PC ID, which the validators later
    /// compare. OH hashes the response text together with its status, so Read can detect a change
    /// to either.
    /// </summary>
    private void checkSumm() {
      string codeCheckSumm = Library.UI_MD5.GetMD5 ( _request.code.ToString () );
      System.Xml.XmlNode codeHash = doc.CreateElement ( CodeLab() );
      codeHash.AppendChild ( doc.CreateTextNode ( codeCheckSumm ) );
      RootNode.AppendChild ( codeHash );

      string PCCheckSumm = Library.UI_MD5.GetMD5 ( _request.PC );
      System.Xml.XmlNode PCHash = doc.CreateElement ( PCLab() );
      PCHash.AppendChild ( doc.CreateTextNode ( PCCheckSumm ) );
      RootNode.AppendChild ( PCHash );
      string OpCheckSumm = GetOPHash ( _response.ToString() , _response.status.ToString() );
      System.Xml.XmlNode OpHash = doc.CreateElement ( CheckSummLab() );
      OpHash.AppendChild ( doc.CreateTextNode ( OpCheckSumm ) );
      RootNode.AppendChild ( OpHash );
    }

    /// <summary>
    /// The literal labels are part of the hash input, and Read recomputes the hash with this same
    /// function. Changing the labels would make every existing file fail with
    /// CorruptedOfflineOperationFile.
    /// </summary>
    private static  string GetOPHash ( string response , string status ) {
      return Library.UI_MD5.GetMD5 ( ">>response: " + response + ">>status: " + status );
    }

    private void save() {
      doc.Save ( _path );
    }

    public void header () {
      System.Xml.XmlNode dec = doc.CreateXmlDeclaration ( "1.0" , "UTF-8" , null );
      doc.AppendChild ( dec );
      RootNode = doc.CreateElement ( LabResponse () );
      doc.AppendChild ( RootNode );
    }

    /// <summary>
    /// Collects the val, status, CH, PH and OH children of the first &lt;Response&gt; element and
    /// throws InvalidOfflineOperationFile if any of them is missing or empty. The response text is
    /// rebuilt by OperationResponseFactory. An error response is rethrown, activation and return
    /// responses are checked against OH, and every other kind raises License.NullResponseError.
    /// </summary>
    public static OperationResponse Read ( string path ) {
      System.Xml.XmlDocument doc = new System.Xml.XmlDocument ();
      doc.XmlResolver = null;
       // Load the XmlDocument with the XML.
       doc.Load( path );
      System.Xml.XmlNodeList nodeList = doc.GetElementsByTagName ( LabResponse () );
      if ( nodeList.Count == 0 ) {
        throw new InvalidOfflineOperationFile ();
      }
      System.Xml.XmlNode respNode = nodeList[0];
      if ( ! respNode.HasChildNodes ){
        throw new InvalidOfflineOperationFile ();
      }
      System.Xml.XmlNode childNode = respNode.FirstChild;
      string val = "";
      string codeVal = "";
      string PCVal = "";
      string StatusVal = "";
      string OPVal = "";
      while ( childNode != null ) {
        string name = childNode.Name;
        string nodeVal = childNode.InnerText;
        if ( name.Equals ( responseLab() ) ) {
          val = nodeVal;
        }
        else if ( name.Equals( CodeLab() ) ) {
          codeVal = nodeVal;
        }
        else if ( name.Equals( PCLab()) ) {
          PCVal = nodeVal;
        }
        else if ( name.Equals(statusLab()) ) {
          StatusVal = nodeVal;
        }
        else if ( name.Equals( CheckSummLab () ) ) {
          OPVal = nodeVal;
        }
        childNode = childNode.NextSibling;
      }
      if ( val.Length == 0 || StatusVal.Length == 0 ||  codeVal.Length == 0 || PCVal.Length == 0 ||  OPVal.Length == 0  ) {

        throw new InvalidOfflineOperationFile ();
      }
      
      OperationResponse response = OperationResponseFactory.Create( val );
      if ( response is ErrorResponse ) {
        throw response.es; 
      }
      else if ( response is ActivationResponse ) {
        ActivationResponse ar = (ActivationResponse)response;
        ar.code = codeVal;
        ar.PCID = PCVal;
        // The hash is recomputed from the stored text and status strings exactly as read, so a
        // mismatch throws before a response whose text or status differs from what was hashed can
        // reach the caller.
        if ( ! GetOPHash ( val , StatusVal ).Equals( OPVal ) ) {
          throw new CorruptedOfflineOperationFile ();
        }
        return ar;
      }
      else if ( response is ReturnResponse ) {
        ReturnResponse ar = (ReturnResponse)response;
        ar.code = codeVal;
        ar.PCID = PCVal;
        if ( ! GetOPHash ( val , StatusVal ).Equals( OPVal ) ) {
          throw new CorruptedOfflineOperationFile ();
        }
        return ar;
      }
      else {
        throw new License.NullResponseError ();
      }
    }
    
  }
  public static class OperationResponseAsXML {
    /// <summary>
    /// Extension wrapper that builds a single-use writer and saves the response, together with the
    /// hashes of the given request, to path.
    /// </summary>
    public static void SaveAsXML ( this OperationResponse response , OperationRequest request , string path ) {
      new OperationResponseToXML ( response , request , path ).SaveAsXML ();
    }
    
  }
  /// <summary>
  /// Reset request tagged "S". PC ID, host and version are empty, so it serializes as
  /// "S;&lt;code&gt;;;".
  /// </summary>
  public class ResetRequest : OperationRequest {
    public ResetRequest ( string code ) : base ( code , "" , "" , "" ) {
    }
    public override string GetHash () {
      return "S";
    }
  }
  public class ReturnError : System.Exception {
    public ReturnError () {
    }
  }
  public class ReturnNotActiveCode : ReturnError {
    public ReturnNotActiveCode () {
    }
  }
  public class CannotReturnTestLicense : ReturnError {
    public CannotReturnTestLicense () {
    }
  }
  public class CannotReturnUnknownCode : ReturnError {
    public CannotReturnUnknownCode () {
    }
  }
  /// <summary>
  /// Return request tagged "R". Its version defaults to DEFAULTVERSION, so its line ends with a
  /// version field unless an empty version is passed.
  /// </summary>
  public class ReturnRequest : OperationRequest {
    public ReturnRequest () : base ( "" , "" , "" , "" ) {
    }
    public ReturnRequest ( string code , string PCID , string h = "" , string v = DEFAULTVERSION ) : base ( code , PCID , h , v ) {
    }
    public override string GetHash () {
      return "R";
    }
  }
  /// <summary>
  /// Serialized as "Return;STATE:&lt;state&gt;" with no trailing separator. Create reads it back by
  /// position.
  /// </summary>
  public class ReturnResponse : OperationResponse {
    public enum ReturnStates {
      IsOk , // reiskia sekme
      eInvalidPC ,
      eNotInitializedYet
    }
    public ReturnStates State;
    public const string STATELABEL = "STATE";
    public ReturnResponse ( DBOperationStatus status = DBOperationStatus.eNotInitializedYet ) : base ( "" , status ) {
      State = ReturnStates.eNotInitializedYet;
    }
    /// <summary>
    /// Any explicit return state gets status IsOk, even eInvalidPC. The status-only constructor
    /// instead leaves the state at eNotInitializedYet.
    /// </summary>
    public ReturnResponse ( ReturnStates returnState ) : this ( DBOperationStatus.IsOk ) {
      State = returnState;
    }
    public override string ToString () {
      return Hash() + RESPSEPARATOR + STATELABEL + VALSEPARATOR + State.ToString ();
    }
    public static string Hash () {
      return "Return";
    }
    /// <summary>
    /// A wrong tag gives a response with status and state both eNotInitializedYet. A matching tag
    /// with a state other than IsOk or eInvalidPC also leaves the state eNotInitializedYet, but the
    /// status is IsOk.
    /// </summary>
    public static ReturnResponse Create ( string txt ) {
      string[] responseList = txt.Split ( RESPSEPARATOR );
      string[] hashList = responseList[0].Split ( VALSEPARATOR );
        if ( ! hashList[0].Equals( Hash() ) ) {
          return new ReturnResponse ( DBOperationStatus.eNotInitializedYet );
        }
      string[] stList = responseList[1].Split ( VALSEPARATOR );
      ReturnStates returnState = ReturnStates.eNotInitializedYet;
      if ( stList[0].Equals ( STATELABEL ) ) {
        if ( string.Equals( stList[1] , ReturnStates.IsOk.ToString () ) ) {
          returnState = ReturnStates.IsOk;
        }
        else if ( string.Equals( stList[1] , ReturnStates.eInvalidPC.ToString () ) ) {
          returnState = ReturnStates.eInvalidPC;
        }
      }
      return new ReturnResponse ( returnState );
    }
  }
  /// <summary>
  /// Tracks server and database availability as separate three-valued enums, and both start as
  /// Unknown.
  /// </summary>
  public class TestResponse : OperationResponse {
    public enum ServerAvaliability {
      Avaliable,
      NotAvaliable,
      Unknown
    }
    public enum DataBaseAvaliability {
      Avaliable,
      NotAvaliable,
      Unknown
    }
    private ServerAvaliability IsServerAvaliable;
    private DataBaseAvaliability IsDatabaseAvaliable;

    public TestResponse () {
      IsServerAvaliable = ServerAvaliability.Unknown;
      IsDatabaseAvaliable = DataBaseAvaliability.Unknown;
    }
  }
  /// <summary>
  /// Common base for the errors raised when updating a license, so callers can catch them with one
  /// handler.
  /// </summary>
  public class UpdateError : System.Exception {
    public UpdateError () {
    }
  }
  public class SelectTheCodeToInsertInDB : UpdateError {
    public SelectTheCodeToInsertInDB () {
    }
  }
  public class FailedToUpdate1LicenseWith2Licences : UpdateError {
    public FailedToUpdate1LicenseWith2Licences () {
    }
  }
  public class FailedToUpdateByEmptyCode : UpdateError {
    public FailedToUpdateByEmptyCode () {
    }
  }
  public class FailedToUpdateByInvalidCode : UpdateError {
    public FailedToUpdateByInvalidCode () {
    }
  }
  public class FailedToUpdateInvalidLicense : UpdateError {
    public FailedToUpdateInvalidLicense () {
    }
  }

  /// <summary>
  /// Written into offline response files by name through ToString, and that name is part of the OH
  /// hash, so renaming a member makes existing files fail the hash check.
  /// </summary>
  public enum DBOperationStatus {
    IsOk ,
    eAlreadyActivated ,
    eInvalidCode ,
    eDBOperationError ,
    eNotInitializedYet,
  }

  /// <summary>
  /// The member names are the text form that encodeState parses, so renaming any of them changes
  /// what existing response text decodes to.
  /// </summary>
  public enum DBStates {
    Unknown ,
    Free ,
    Activated ,
    Updated ,
    Locked
  }

  /// <summary>
  /// ActivationResponse writes and parses these states by name, so the member names form part of
  /// the text format.
  /// </summary>
  public enum States {
    Free ,
    Activated ,
    Error ,
    Unknown
  }
}
