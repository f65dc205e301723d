/*
 * Runs one request/response exchange with a licence server over TCP, using one static server
 * configuration shared by every client. Whenever an operation class contacts the server, it calls
 * connect, writes one request string with a BinaryWriter, reads one reply string, turns it into a
 * typed response through OperationResponseFactory, and disconnects in a finally block. Activation,
 * lock and return first run a state check through ClientCheck, which opens its own connection, and
 * then act only on the state it reports. A failure comes back either in the response's es field or
 * as a thrown exception, depending on where it happens.
 */
using System;
using System.Net.Sockets;
using License;
using UserPC;
using System.IO;

namespace Client
{
    public class Client
    {
        /// <summary>
        /// Static, so every client instance shares one server setting; the first constructor that
        /// finds it null fills in the default.
        /// </summary>
        private static SerwerConfiguaration _cfg = null; 

        // The server that clients made from now on talk to; unset, the production one.
        public static SerwerConfiguaration Configuration
        {
            get { return _cfg; }
            set { _cfg = value; }
        }


        /// <summary>
        /// Set by connect and closed by disconnect; each Run opens and closes its own connection
        /// within the one call.
        /// </summary>
        protected TcpClient _connection;

        /// <summary>
        /// Fills in the default only when nothing is set, so a Configuration assigned before the
        /// first client is built takes precedence.
        /// </summary>
        protected Client()
        {
            if (_cfg == null)
            {
                _cfg = new SzansaServer();
            }
        }

        protected void connect()
        {
            // Connects synchronously; a refused or timed-out connection surfaces as a
            // SocketException, which the Run methods translate.
            _connection = new TcpClient(_cfg.Ip, _cfg.Port);
        }

        protected void disconnect()
        {
            // Covers the case where connect never ran or its constructor threw, which leaves the
            // field null.
            if (_connection != null)
            {
                _connection.Close();
            }
        }

    }

    public class ClientActivate : Client
    {

        public ClientActivate() : base()
        {
                        
        }
        
        /// <summary>
        /// Writes the request as a length-prefixed string and reads one reply. A reply of another
        /// type becomes a failed ActivationResponse that carries the reply's error, or a
        /// DBOperationError when the reply has none.
        /// </summary>
        private ActivationResponse activate(ActivationRequest  ar)
        {
            BinaryWriter w = new BinaryWriter(_connection.GetStream());
            // The write sits outside the try, so an IOException here reaches Run unconverted.
            w.Write(ar.ToString());
             
            try
            {
                OperationResponse resp = OperationResponseFactory.Create(new BinaryReader(_connection.GetStream()).ReadString());

                if (resp is ActivationResponse)
                {
                 return (ActivationResponse)resp;
                }
                else
                {
                    var failed = new ActivationResponse();
                    if (resp.es != null)
                        failed.es = resp.es;
                    else
                        failed.es = new DBOperationError();
                    return failed;
                }
            }
            catch (Exception ex)
            {
                // A broken stream (IOException) is reported as ConnectionHaveBeenBroken; any other
                // exception is rethrown.
                if (ex is IOException)
                    throw new ConnectionHaveBeenBroken();
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Checks the code's state over a separate connection, then activates only a Free code.
        /// Every other state returns a response whose es names the reason.
        /// </summary>
        public ActivationResponse Run(CheckRequest cr)
        {
            ActivationResponse ar = new ActivationResponse();

            ClientCheck cc = new ClientCheck();
            var cres = cc.Run(cr);

            // A failed check (timeout, refusal, broken link) is passed straight back without
            // contacting the server again.
            if (cres.es != null)
            {
                ar.es = cres.es;
                return ar;
            }

           

            // Activated, Updated and Locked codes are refused here with their own errors; Unknown
            // is reported as LicenseExpiredError.
            switch (cres._state)
            {
                case DBStates.Activated:
                    ar.es = new CodeHaveBeedActivatedBefore();
                    return ar;
                case DBStates.Unknown:
                    ar.es = new LicenseExpiredError();
                    return ar;
                case DBStates.Updated:
                    ar.es = new CodeHasBeedUpdated();
                    return ar;
                case DBStates.Free:
                {
                    // Decodes the code string to learn its licence type; only time-boxed licences
                    // go through the period comparison below.
                    var tl = new CodeExploded(((OperationRequest) cr).code.ToString()).GetTime();
                    if (tl is TimeBoxedLic)
                    {
                        var tbl = (TimeBoxedLic) tl;
                        // The boundary is the first activation plus the licence period; for
                        // example, a first activation on day 0 with a 30-day period gives day 30.
                        if (DateTime.Now < cres._firstActivation + tbl.getLicensePeriod())
                        {
                            ar.es = new LicenseExpiredError();
                            return ar;
                        }
                    }

                    try
                    {//dodanie ewentualnego uzupelnienia hosta
                        connect();
                        // The request pairs the code with this machine's PCID, and the host name
                        // is attached afterwards.
                        var a = new ActivationRequest(cr.code.ToString(), new PCID().ToString());
                        a.host = new HostName().ToString();
                        ar = activate(a);
                    }
                    catch (SocketException s)
                    {
                        // Only a refused connection is rethrown as ConectionError; after any other
                        // socket error, the response created at the top of Run is returned.
                        if (s.SocketErrorCode == SocketError.ConnectionRefused)
                            throw new ConectionError();
                    }
                    catch (ActivationError er)
                    {
                        ar.es = er;
                        throw er;
                    }
                    catch (Exception ex)
                    {
                        ar.es = ex;
                        throw ex;
                    }
                    finally
                    {
                        // Runs however the try exits, including the rethrows, so the socket opened
                        // here is closed before Run ends.
                        disconnect();
                    }

                    return ar;
                }
                case DBStates.Locked:
                    ar.es = new CodeHasBeedLocked();
                    return ar;
                default:
                    ar.es = new UnhandeledRequest();
                    return ar;
            }

        }
    }

    public class ClientCheck : Client
    {
        public ClientCheck() : base()
        {
            
        }

        /// <summary>
        /// The same exchange as activate. A reply of another type becomes a failed CheckResponse
        /// that carries that reply's es as it is.
        /// </summary>
        private CheckResponse askForState(CheckRequest cr)
        {
            BinaryWriter w = new BinaryWriter(_connection.GetStream());
            w.Write(cr.ToString());
            try
            {
                OperationResponse resp = OperationResponseFactory.Create(new BinaryReader(_connection.GetStream()).ReadString());

                if (resp is CheckResponse)
                {
                  
                    return (CheckResponse)resp;
                }
                else
                {
                    var failed = new CheckResponse();
                    failed.es = resp.es;
                    return failed;
                }

            }
            catch (Exception ex)
            {
                // An end-of-stream and any other IOException both become ConnectionHaveBeenBroken;
                // EndOfStreamException derives from IOException, so the second test would also
                // catch the first case.
                if (ex is EndOfStreamException)
                {
                    throw new ConnectionHaveBeenBroken();
                }
                else
                    if (ex is IOException)
                        throw new ConnectionHaveBeenBroken();
                    else
                        throw ex;
            }
        }

        /// <summary>
        /// The only Run that returns socket failures as a value. Timeouts and refusals land in the
        /// response's es instead of being thrown, which lets the other Run methods forward them as
        /// their own errors.
        /// </summary>
        public CheckResponse Run(CheckRequest cr)
        {
            try
            {
                connect();                
                return askForState(cr);
            }
            catch (SocketException ex)
            {
                
                CheckResponse cr1 = new CheckResponse();
                switch (ex.SocketErrorCode)
                {
                    case SocketError.TimedOut:
                        cr1.es = new ConectionTimeOutError();
                        break;
                    case SocketError.ConnectionRefused:
                        cr1.es = new ConectionError();
                        break;
                    default:
                        // For any other socket error, the numeric error code is appended to the
                        // message text.
                        cr1.es = new Exception(@"ConectionError: " + ex.ErrorCode);
                        break;
                }
                return cr1;
            }
            finally
            {
                disconnect();
            }
        }

    }

    public class ClientLock : Client
    {
        public ClientLock():
        base()
        { }

        /// <summary>
        /// Handles the reply as activate does, except that a reply of another type always gives
        /// DBOperationError and drops that reply's own error.
        /// </summary>
        private LockResponse lockTheCode(LockRequest lr)
        {
            BinaryWriter w = new BinaryWriter(_connection.GetStream());
            w.Write(lr.ToString());
            try
            {
                OperationResponse resp = OperationResponseFactory.Create(new BinaryReader(_connection.GetStream()).ReadString());

                if (resp is LockResponse)
                {

                    return (LockResponse)resp;
                }
                else
                {
                    var failed = new LockResponse();
                    failed.es = new DBOperationError();
                    return failed;
                }

            }
            catch (Exception ex)
            {
                if (ex is IOException)
                    throw new ConnectionHaveBeenBroken();
                else
                    throw ex;
            }
        }


        /// <summary>
        /// A lock goes ahead only for codes the check reports as Activated or Updated; any other
        /// state gives ReturnNotActiveCode.
        /// </summary>
        public LockResponse Run(CheckRequest cr)
        {
             var cc = new ClientCheck();
             var chr = cc.Run(cr);
             if (chr.es!=null)
             {
                 LockResponse lr = new LockResponse();
                 lr.es = chr.es;
                 return lr;
             }
            switch (chr._state)
            {
                case DBStates.Activated:
                    case DBStates.Updated:
                    try
                    {
                        connect();
                        // The lock request names this machine through PCID, whereas the return
                        // request takes the PC from the caller's request.
                        LockRequest lr = new LockRequest(cr.code.ToString(), new PCID().ToString());
                        return lockTheCode(lr);
                    }
                    catch (SocketException s)
                    {
                        if (s.SocketErrorCode == SocketError.ConnectionRefused)
                            throw new ConectionError();
                    }
                    catch (ActivationError er)
                    {
                        throw er;
                    }
                    // Reached only after a socket error other than a refusal; the empty response
                    // has no error set here.
                    return new LockResponse();

                default:
                    LockResponse lr1 = new LockResponse();
                    lr1.es = new ReturnNotActiveCode();
                    return lr1;

            }      
        }
    }

    public class ClientReturn : Client
    {
        public ClientReturn() : base()
        {
        }

        /// <summary>
        /// Handles the reply as lockTheCode does: a reply of any other type becomes a
        /// ReturnResponse with DBOperationError.
        /// </summary>
        private ReturnResponse returnTheCode(ReturnRequest rr)
        {
            BinaryWriter w = new BinaryWriter(_connection.GetStream());
            w.Write(rr.ToString());
            try
            {
                OperationResponse resp = OperationResponseFactory.Create(new BinaryReader(_connection.GetStream()).ReadString());

                if (resp is ReturnResponse)
                {

                    return (ReturnResponse)resp;
                }
                else
                {
                    var failed = new ReturnResponse();
                    failed.es = new DBOperationError();
                    return failed;
                }

            }
            catch (Exception ex)
            {
                if (ex is IOException)
                    throw new ConnectionHaveBeenBroken();
                else
                    throw ex;
            }
        }


        /// <summary>
        /// Follows the lock flow: check first, forward any check error, then return the code only
        /// when it is Activated or Updated.
        /// </summary>
        public ReturnResponse Run(CheckRequest cr)
        {
            var cc = new ClientCheck();
            var chr = cc.Run(cr);
            if (chr.es != null)
            {
                ReturnResponse rt = new ReturnResponse();
                rt.es = chr.es;
                return rt;
            }
            switch (chr._state)
            {
                case DBStates.Activated:
                case DBStates.Updated:
                    try
                    {
                        connect();
                        // Uses the PC value carried in the caller's request, not this machine's
                        // PCID.
                        ReturnRequest rr = new ReturnRequest(cr.code.ToString(), cr.PC);
                        return returnTheCode(rr);
                    }
                    catch (SocketException s)
                    {
                        if (s.SocketErrorCode == SocketError.ConnectionRefused)
                            throw new ConectionError();
                    }
                    catch (ActivationError er)
                    {
                        throw er;
                    }
                    // As in ClientLock, only a socket error other than a refusal reaches this
                    // line.
                    return new ReturnResponse();

                default:
                    ReturnResponse rt1 = new ReturnResponse();
                    rt1.es = new ReturnNotActiveCode();
                    return rt1;

            }
        }
    }

}
