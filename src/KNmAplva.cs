/*
 * Bridges COM clients to a session-based WCF application server. Each public method forwards its
 * arguments to the matching operation on the channel in com and turns failures into a
 * COMException. COM variants are reshaped on the way in, so DBNull or a single value becomes the
 * object array the contract expects. Set_Appserver must run first to build the channel, and
 * ProgramLogin keeps the login payload that InicializaServer replays to rebuild the session. On a
 * communication failure, the AS_ methods other than AS_Execute, plus EjecutarSQL, reconnect and
 * retry once; AS_GetRecords also does so on a timeout.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;

namespace KNmAplvaBD{
    /// <summary>
    /// Registered for COM under the ProgId KNmAplvaBD.KNmAplva with an AutoDual class interface, so
    /// COM clients can bind to the class's public methods directly as well as through IKNmAplva.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), Guid("BEFE2CBB-724F-4292-A909-61A31998983C"), ComVisible(true), ProgId("KNmAplvaBD.KNmAplva")]
    public class KNmAplva : IKNmAplva, IAppServer,IDisposable{
        /// <summary>
        /// WCF channel to the application server, replaced on every reconnect. It is null until
        /// Set_Appserver runs, so a call made before that fails with a NullReferenceException,
        /// which the general catch wraps in a COMException.
        /// </summary>
        private KNmAplvaBD.ServiceReference.IAppServerService com;
        /// <summary>
        /// Last payload passed to ProgramLogin, kept so InicializaServer can log in again with the
        /// same data after the channel is rebuilt.
        /// </summary>
        private Object g_data_in;
        /// <summary>
        /// Receive the output data and error text of the login replayed by InicializaServer; the
        /// error text becomes the COMException message when that login returns 1.
        /// </summary>
        private Object g_data_out;
        private string g_Txterror; 
        /// <summary>
        /// Server and port from the last Set_Appserver call, reused by InicializaServer.
        /// </summary>
        private string g_Servidor;
        private string g_Puerto;
        /// <summary>
        /// Inactivity-timeout text asking the user to log in again. It replaces the exception
        /// message on timeouts and, in the application methods, on communication failures.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        public KNmAplva(){
        }

        #region Metodos Privados

        /// <summary>
        /// Rebuilds the channel and logs in again with the stored payload; a login result of 1 is
        /// raised with the login's error text. It needs a prior Set_Appserver and ProgramLogin,
        /// since otherwise the stored values are null.
        /// </summary>
        private void InicializaServer(){
            Set_Appserver(g_Servidor, g_Puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror)== 1){
                throw new COMException(g_Txterror);
            }
        }
        /// <summary>
        /// Stores the address for later reconnects and replaces the channel. It does not log in, so
        /// a new session still needs ProgramLogin afterwards, as InicializaServer does.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStPuerto){
            g_Servidor = pStServidor;
            g_Puerto = pStPuerto;
            // The previous channel is aborted before it is replaced.
            if (com != null) { ((System.ServiceModel.IClientChannel)com).Abort(); }
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IAppServerService>(pStServidor, pStPuerto).Channel;
        }

        #endregion

        #region Metodos Publicos
        // Metodos para Configurar conexion con el Appserver
        #region IAppServer Members
        //Operations
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData){
            object resp;
            try{
                resp = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is turned into DBNull.Value, which reaches the COM caller as a
                // Null variant rather than an Empty one.
                if (resp == null) { return DBNull.Value; }else{ return resp; }
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                // The retry runs inside the catch block, so if reconnecting or the second call
                // fails, that exception reaches the COM caller as thrown rather than as a
                // COMException.
                InicializaServer();
                resp = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resp == null) { return DBNull.Value; } else { return resp; }
            } catch (TimeoutException e){
                // A timeout is reported without a retry: the server may already have applied the
                // delta.
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e){
                // Any other exception is rethrown as a COMException whose message is the full type
                // name followed directly by the original message, with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData){
            // A null CommandText is sent as an empty string.
            if (CommandText == null) { CommandText = ""; }
            // Params is always sent as an object array. DBNull becomes "" and is then wrapped like
            // any other non-array value: Params = 5 is sent as {5}, DBNull as {""} and null as
            // {null}, while an object[] passes through as it is.
            if (Params is DBNull) { Params = ""; }
            object[] Parametros;
            if (Params is object[] && Params is DBNull == false){
                Parametros = (object[])Params;
            }else{
                Parametros = new object[1];
                Parametros[0] = Params;
            }
            object resp;
            try{
                resp = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                // After a successful call the caller's Params is set to "", and the array the
                // server returns by reference is not copied back.
                Params = "";
                return resp;
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                 InicializaServer();
                resp = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return resp;
            }catch (TimeoutException){
                InicializaServer();
                resp = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return resp;
            }catch (System.Exception e){
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_DataRequest(string ProviderName, object Data) {
            object[] Datos;
            // Data must be an object array or DBNull, which is sent as {""}. The cast runs before
            // the try block, so any other value raises InvalidCastException directly instead of a
            // COMException.
            if (!(Data is DBNull)){
                Datos = (object[])Data;
            }else{
                Datos = new object[1];
                Datos[0] = "";
            }
            
            try{
                    return (com.AS_DataRequest(ProviderName, Datos));
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                InicializaServer();
                return (com.AS_DataRequest(ProviderName, Datos));
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e){
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_GetProviderNames(){
            try{
                return (com.AS_GetProviderNames());
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                InicializaServer();
                return (com.AS_GetProviderNames());
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e){
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_GetParams(string ProviderName, ref object OwnerData){
            try{
             return (com.AS_GetParams(ProviderName, ref OwnerData));
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                InicializaServer();
                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData){
            try{
                return (com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData));
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                InicializaServer();
                return (com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData));
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// AS_Execute does not reconnect: a communication failure is passed on as a COMException
        /// carrying the exception's own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData){ 
            try{
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }catch (System.ServiceModel.FaultException fault) {
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException fault) {
                throw new COMException(fault.Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #region Metodos del Aplicativo
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)  {
            try {
                // The payload is stored before the cast so that InicializaServer replays exactly
                // what the caller sent; a non-array payload fails the cast and is raised through
                // the general catch below.
                g_data_in = p_data_in;
                object[] Param = (object[])p_data_in;
                object[] Parametros;
                int resp = com.ProgramLogin(Param, out Parametros, out p_txtError);
                p_data_out = Parametros;
                // The server's result is returned unchanged, and InicializaServer treats 1 as a
                // failed login.
                return resp;
            }catch (System.ServiceModel.FaultException fault) {
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException fault) {
                // A communication failure or timeout returns 1 with the exception text instead of
                // throwing, as a refused login does, so InicializaServer raises it.
                p_data_out = 0;
                p_txtError = fault.Message;
                return 1;
            }catch (TimeoutException fault) {
                p_data_out = 0;
                p_txtError = fault.Message;
                return 1;
            } catch (System.Exception e) {
                // Other exceptions carry only their message here, without the type name that the
                // other methods prepend.
                throw new COMException(e.Message);
            }
        }
        public int Generic(object pDataIN, out object pDataOUT){
            object[] D_in;
            // DBNull is sent as {""}, and any other value must be an object array. Because this
            // cast comes before the try block, a wrong type raises InvalidCastException without
            // being wrapped.
            if (pDataIN is DBNull) {
                D_in = new object[1];
                D_in[0] = "";
            }
            else {
                D_in = (object[])pDataIN;
            }
            try {
                object[] D_out;
                int resp= com.Generic(D_in, out D_out);
                pDataOUT = D_out;
                return resp;
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException e){
                // Generic does not reconnect. Communication failures and timeouts both report the
                // exception type followed by the inactivity text, so the caller must log in again.
                throw new COMException(e.GetType().FullName + Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }       
        public System.DateTime BuscarFechaServidor() {
            try {
                return com.BuscarFechaServidor();
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException e){
                // The remaining application methods put two spaces between the exception type name
                // and the message text.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        public void ActualizarSalidas(string pStCodProg) {
            try {
                com.ActualizarSalidas(pStCodProg);
            }catch (System.ServiceModel.FaultException fault) {
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException e) {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT) {
            try {
                // The cast is inside the try block, so a non-array pArrPrograma is reported as a
                // COMException naming InvalidCastException.
                object[] D_in = (object[])pArrPrograma;
                object[] D_out;
                com.BuscarPathProgramaArreglo(D_in, pStParams, pStTipUsua, pStCodUsua , out D_out);
                pDataOUT = D_out;
            }catch (System.ServiceModel.FaultException fault) {
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException e) {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        public int GenerarRMT(object pDataIN) {
            try {
                object[] D_in = (object[])pDataIN;
                return com.GenerarRMT(D_in);
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
         public void AsignaEmpresa(object pDataIN) {
            try {
                object[] D_in = (object[])pDataIN;
                com.AsignaEmpresa(D_in);
            }catch (System.ServiceModel.FaultException fault){
                throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            }catch (TimeoutException e){
                throw new COMException(e.GetType().FullName + "  " + Message);
            } catch (System.Exception e) {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError) {
                object[] D_in, D_out;
                int resp;
            
            try{
                D_in = (object[])pDataIN;
                resp = com.EjecutarSQL(D_in, out D_out, out pStError);
                pDataOUT = D_out;
                return resp;
            }catch (System.ServiceModel.FaultException fault){
                            throw new COMException(fault.Message);
            }catch (System.ServiceModel.CommunicationException){
                // On a communication failure the channel is rebuilt, the user logs in again and the
                // statement is sent once more.
                InicializaServer();
                // D_in is cast again from pDataIN for the retry. As in AS_ApplyUpdates, a failure
                // while reconnecting or resending escapes without being wrapped.
                D_in = (object[])pDataIN;
                resp = com.EjecutarSQL(D_in, out D_out, out pStError);
                pDataOUT = D_out;
                return resp;
            }catch (TimeoutException e){
                // A timeout is reported without a retry: the statement may already have run.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }catch (Exception e) {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion
        #region Implements

        private void OnChannelFaulted(object sender, EventArgs e){ }

        #endregion

        #region IDisposable Members

        public void Dispose(){
            if(com != null) {
                // A faulted WCF channel is aborted, because calling Close on it throws; any other
                // channel is closed, which ends the session in an orderly way.
                if(((System.ServiceModel.IClientChannel)com).State == CommunicationState.Faulted) {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }else{
                    ((System.ServiceModel.IClientChannel)com).Close();
                } 
            }
        }

        #endregion

        #endregion
    }
}
