/*
 * Exposes a session-based WCF service to COM clients through a COM-visible class. The class
 * forwards each call over one client channel and turns WCF exceptions into COMException.
 * Set_Appserver creates the channel and remembers the host and port, and ProgramLogin remembers
 * its input, so InicializaServer can rebuild the channel and log in again after a failure. The
 * data-provider calls other than AS_Execute, and EjecutarSQL, repeat once on the new channel after
 * a CommunicationException; the other operations only report it. Dispose closes the channel, or
 * aborts it when faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;


namespace KEd3escaBD
{
    /// <summary>
    /// This is the interface COM clients bind to; KEd3esca implements it alongside the
    /// Midas.IAppServer provider members.
    /// </summary>
    [ComVisible(true), Guid("F371AB0C-FEBF-4E68-A638-3D398882EF43")]
    public interface IKEd3esca
    {
        /// <summary>
        /// Must be called before the other members, since it creates the channel they use; until
        /// then the channel is null and a forwarded call ends in its general catch as a
        /// COMException.
        /// </summary>
        void Set_Appserver(string servidor, string puerto);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// Each instance owns one channel and one stored login, so separate COM objects hold separate
    /// sessions.
    /// </summary>
    [ProgId("KEd3escaBD.KEd3esca"), ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true), Guid("938C5A60-4BEB-4DFC-96EB-F6E70D091237")]
    public class KEd3esca : IKEd3esca, Midas.IAppServer, IDisposable
    {

        /// <summary>
        /// The contract requires a session, so a replacement channel starts a new session, which is
        /// why InicializaServer logs in again after rebuilding it.
        /// </summary>
        ServiceReference.IKEd3escaWCF com;
        /// <summary>
        /// The last login input and its outputs, kept so InicializaServer can replay the login.
        /// </summary>
        private object g_data_in = null;
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused on reconnect.
        /// </summary>
        private string g_servidor = null;
        private string g_puerto = null;
        /// <summary>
        /// Text appended to the exception type name when a timeout or lost connection is reported
        /// to the COM caller.
        /// </summary>
        String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KEd3esca() {
        }

        /// <summary>
        /// Sends pending changes; only a CommunicationException triggers a reconnect and a second
        /// attempt.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount,
            ref object OwnerData) {
            try {
                var datos = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // COM callers get DBNull instead of a null reference when the service returns
                // nothing.
                return datos == null ? System.DBNull.Value : datos;
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException) {
                this.InicializaServer();
                // The repeated call sits inside the catch block, so an exception from it leaves
                // the method as it is rather than as a COMException.
                var datos = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return datos == null ? System.DBNull.Value : datos;
            } catch (TimeoutException ex) {
                // The server may have applied the delta already, so the call is not repeated.
                this.InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options,
            string CommandText, ref object Params, ref object OwnerData) {
            // Normalizes the COM arguments for the contract, which takes Params as object[]: a
            // missing command becomes empty, DBNull becomes a one-element array holding an empty
            // string, and any other non-array value is wrapped alone, e.g. Params = 5 gives {5}.
            if (CommandText == null)
                CommandText = "";
            Object[] param;
            if (Params is DBNull)
                Params = "";
            if (Params is Object[])
                param = (Object[])Params;
            else {
                param = new object[1]; param[0] = Params;
            }
            try {
                var datos = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText,
                    ref param, ref OwnerData);
                // Params is reset to an empty string on return, so values the service writes back
                // into param are not passed to the caller.
                Params = ""; return datos;
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException) {
                this.InicializaServer();
                var datos = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = ""; return datos;
            } catch (TimeoutException) {
                this.InicializaServer();
                var datos = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = ""; return datos;
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public object AS_DataRequest(string ProviderName, object Data) {
            Object[] param;
            // The cast runs before the try block, so a non-array Data raises InvalidCastException
            // straight to the caller; DBNull becomes {""}.
            if (!(Data is DBNull))
                param = (Object[])Data; else {
                param = new Object[1];
                param[0] = "";
            }
            try {
                return com.AS_DataRequest(ProviderName, param);
            } catch (FaultException ex) {

                throw new COMException(ex.Message);
            } catch (CommunicationException) {
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, param);
            } catch (TimeoutException ex) {

                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public object AS_GetProviderNames() {
            try {
                return com.AS_GetProviderNames();
            } catch (FaultException ex) {

                throw new COMException(ex.Message);
            } catch (CommunicationException) {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            } catch (TimeoutException ex) {

                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public object AS_GetParams(string ProviderName, ref object OwnerData) {
            try {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            } catch (FaultException ex) {

                throw new COMException(ex.Message);
            } catch (CommunicationException) {
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            } catch (TimeoutException ex) {

                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public object AS_RowRequest(string ProviderName, object Row, int RequestType,
            ref object OwnerData) {
            try {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            } catch (FaultException ex) {

                throw new COMException(ex.Message);
            } catch (CommunicationException) {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            } catch (TimeoutException ex) {

                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        public void AS_Execute(string ProviderName, string CommandText, ref object Params,
            ref object OwnerData) {
            // No reconnect is attempted here; a lost connection is reported with the exception's
            // own message.
            try {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }


        /// <summary>
        /// Rebuilds the channel from the stored host and port and replays the stored login. Only a
        /// result of 1 counts as a failed login; a connection error or timeout inside ProgramLogin
        /// yields 0, so this method returns and the caller repeats its call on the new channel
        /// anyway.
        /// </summary>
        private void InicializaServer() {
            Set_Appserver(g_servidor, g_puerto);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// The values are kept so InicializaServer can rebuild the channel after a failure. Each
        /// call aborts the current channel, which may be faulted, before replacing it.
        /// </summary>
        public void Set_Appserver(string servidor, string puerto) {
            g_servidor = servidor;
            g_puerto = puerto;
            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<ServiceReference.IKEd3escaWCF>(servidor,puerto).Channel;
        }

        /// <summary>
        /// Passes the login array to the service and returns its result code together with the
        /// output array and the error text.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError) {
            try {
                // Stored before the cast so later reconnects replay the same login, even if this
                // call fails.
                g_data_in = p_data_in;
                Object[] param = (Object[])p_data_in;
                Object[] out_return;
                var result = com.ProgramLogin(param, out out_return, out p_txtError);
                p_data_out = out_return;
                return result;
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            } catch (TimeoutException ex) {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            } catch (Exception ex) {
                throw new COMException(ex.Message);
            }
        }
        
        public int Generic(object pDataIN, out object pDataOUT) {
            Object[] param;
            // Same DBNull normalization as AS_DataRequest, but without a reconnect: connection
            // errors and timeouts are both reported with the stored Message.
            if (pDataIN is DBNull) {
                param = new object[1];
                param[0] = "";
            } else
                param = (Object[])pDataIN;
            try {
                object[] objOut;
                
                var datos = com.Generic(param, out objOut);
                pDataOUT = objOut;
                return datos;
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.GetType().FullName + Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the server's date and time; this method and those below separate the exception
        /// type name from the text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor() {
            try {
                return com.BuscarFechaServidor();
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        public void ActualizarSalidas(string pStCodProg) {
            try {
                com.ActualizarSalidas(pStCodProg);
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        /// <summary>
        /// The cast is inside the try block, so a non-array pArrPrograma comes back as a
        /// COMException naming InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT) {
            try {
                Object[] param = (Object[])pArrPrograma;
                Object[] objOut;

                com.BuscarPathProgramaArreglo(param, pStParams, pStTipUsua, pStCodUsua, out objOut);
                pDataOUT = objOut;
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the service's integer result unchanged; no error here leads to a reconnect.
        /// </summary>
        public int GenerarRMT(object pDataIN) {
            try {
                Object[] param = (Object[])pDataIN;
                return com.GenerarRMT(param);
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        /// <summary>
        /// Forwards the array to the service; a non-array argument is reported as a COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN) {
            try {
                Object[] param = (Object[])pDataIN;
                 com.AsignaEmpresa(param);
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (TimeoutException ex) {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        /// <summary>
        /// Communication errors and timeouts both reconnect and log in again. Only after a
        /// communication error is the statement run once more; after a timeout it may have run on
        /// the server already, so the timeout is reported instead.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError) {
            try {
                Object[] param = (Object[])pDataIN;
                Object[] objOut;
                var datos = com.EjecutarSQL(param, out objOut, out pStError);
                pDataOUT = objOut;
                return datos;
            } catch (FaultException ex) {
                throw new COMException(ex.Message);
            } catch (CommunicationException ) {
                this.InicializaServer();
                // The array is cast again because the first cast is scoped to the try block.
                Object[] param = (Object[])pDataIN;
                Object[] objOut; 
                // As in AS_ApplyUpdates, an exception from this second attempt is not converted to
                // a COMException.
                var datos = com.EjecutarSQL(param, out objOut, out pStError);
                pDataOUT = objOut;
                return datos;
            } catch (TimeoutException ex) {
                this.InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            } catch (Exception ex) {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        #region IDisposable Members
        /// <summary>
        /// Releases the channel; the field keeps the closed channel, so a later call needs
        /// Set_Appserver to build a new one.
        /// </summary>
        public void Dispose() {
            

            if (com != null)
            {
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead,
                // which releases it without exchanging messages.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }

                ((IClientChannel)com).Close();
            }
        }

        #endregion
    }
}
