// Stand-in for the remote application server that KNmAplva calls, which can't be had here.
// Run with mono: AppServer.exe PORT USER PASSWORD. It hosts the project's own contract
// (src/ServiceReference/IAppServerService.cs) at net.tcp://localhost:PORT/AppServer, one instance
// per session, all sessions sharing one in-memory SQLite database, prints one line per call
// received and computes every answer from what it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;
using KNmAplvaBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Servidor : IAppServerService{
        private static string g_usuario, g_clave;
        private static readonly SqliteConnection g_bd = new SqliteConnection("Data Source=:memory:");
        private string usuario, empresa;

        static void Main(string[] args){
            g_usuario = args[1];
            g_clave = args[2];
            g_bd.Open();
            var host = new ServiceHost(typeof(Servidor));
            var punto = host.AddServiceEndpoint(typeof(IAppServerService), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + args[0] + "/AppServer");
            foreach (var op in punto.Contract.Operations) { op.Behaviors.Add(new Formato(op)); }
            host.Open();
            foreach (ChannelDispatcher despachador in host.ChannelDispatchers) { despachador.ErrorHandlers.Add(new Falla()); }
            Console.WriteLine("Escuchando en " + punto.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        #region Metodos Privados

        /// <summary>
        /// Prints the call with the session's user; before a login only ProgramLogin is served.
        /// </summary>
        private void Registrar(string operacion, params object[] argumentos){
            Console.WriteLine(operacion + " [" + usuario + "] " + Texto(argumentos));
            if (usuario == null && operacion != "ProgramLogin"){
                throw new FaultException("Sesion sin login: " + operacion + " no se atiende");
            }
        }
        private static string Texto(object valor){
            return valor is object[] arreglo ? "{" + string.Join(", ", arreglo.Select(Texto)) + "}" : Convert.ToString(valor);
        }
        private static object[] Valores(object parametros){
            return parametros == null ? new object[0] : parametros as object[] ?? new[] { parametros };
        }
        private static string Tabla(string proveedor){
            return "\"" + proveedor.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Runs sql with the values bound in order; each row is an object[], NULL as null.
        /// </summary>
        private static List<object> Consultar(string sql, object[] valores){
            lock (g_bd){
                using (var cmd = new SqliteCommand(sql, g_bd)){
                    foreach (var valor in valores) { cmd.Parameters.Add(new SqliteParameter { Value = valor }); }
                    using (var lector = cmd.ExecuteReader()){
                        var filas = new List<object>();
                        while (lector.Read()){
                            var fila = new object[lector.FieldCount];
                            lector.GetValues(fila);
                            filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                        return filas;
                    }
                }
            }
        }

        #endregion

        #region IAppServer Members
        /// <summary>
        /// MaxErrors and OwnerData are ignored here: each element of Delta is taken as one row,
        /// tried as a plain insert, and every failure is counted. A Midas provider's
        /// AS_ApplyUpdates reads Delta as a data packet of inserts, updates and deletes, and stops
        /// once MaxErrors errors are reached, with -1 meaning no limit.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData){
            Registrar("AS_ApplyUpdates", ProviderName, Delta);
            var errores = new List<object>();
            foreach (object[] fila in (object[])Delta){
                try{
                    Consultar("insert into " + Tabla(ProviderName) + " values (" + string.Join(", ", fila.Select(v => "?")) + ")", fila);
                }catch (SqliteException e){
                    errores.Add(e.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }
        /// <summary>
        /// Options and OwnerData are ignored, and CommandText, when not empty, is run as given.
        /// Count -1 gives every row, as in Midas, but the answer is an array of row arrays rather
        /// than a Midas data packet, and a Count of 0 gives an empty array rather than metadata.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData){
            Registrar("AS_GetRecords", ProviderName, Count, CommandText, Params);
            var filas = Consultar(CommandText == "" ? "select * from " + Tabla(ProviderName) : CommandText, Params);
            var resultado = (Count == -1 ? filas : filas.Take(Count)).ToArray();
            RecsOut = resultado.Length;
            return resultado;
        }
        public object AS_DataRequest(string ProviderName, object[] Data){
            Registrar("AS_DataRequest", ProviderName, Data);
            return Data;
        }
        public object AS_GetProviderNames(){
            Registrar("AS_GetProviderNames");
            // One text, names separated by commas: the contract gives this operation no known
            // type, so a client can't read an array here.
            return string.Join(",", Consultar("select name from sqlite_master where type = 'table'", new object[0]).Select(f => ((object[])f)[0]));
        }
        public object AS_GetParams(string ProviderName, ref object OwnerData){
            Registrar("AS_GetParams", ProviderName);
            return Consultar("select name from pragma_table_info(?)", new object[] { ProviderName }).Select(f => ((object[])f)[0]).ToArray();
        }
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData){
            Registrar("AS_RowRequest", ProviderName, Row);
            return Consultar("select * from " + Tabla(ProviderName), new object[0]).FirstOrDefault(f => Convert.ToString(((object[])f)[0]) == Convert.ToString(Row));
        }
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData){
            Registrar("AS_Execute", ProviderName, CommandText, Params);
            Consultar(CommandText, Valores(Params));
        }
        #endregion

        #region Metodos del Aplicativo
        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError){
            Registrar("ProgramLogin", pDataIN[0]);
            pDataOUT = null;
            pStError = "";
            if (Equals(pDataIN[0], g_usuario) && Equals(pDataIN[1], g_clave)){
                usuario = g_usuario;
                pDataOUT = new object[] { usuario };
                return 0;
            }
            pStError = "Usuario o clave invalidos: " + pDataIN[0];
            return 1;
        }
        public int Generic(object[] pDataIN, out object[] pDataOUT){
            Registrar("Generic", pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }
        public DateTime BuscarFechaServidor(){
            Registrar("BuscarFechaServidor");
            return DateTime.Now;
        }
        public void ActualizarSalidas(string pStCodProg){
            Registrar("ActualizarSalidas", pStCodProg);
        }
        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT){
            Registrar("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(p => (object)Path.Combine(Environment.CurrentDirectory, p + ".exe")).ToArray();
        }
        public int GenerarRMT(object[] pDataIN){
            Registrar("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }
        public void AsignaEmpresa(object[] pDataIN){
            Registrar("AsignaEmpresa", pDataIN);
            empresa = Convert.ToString(pDataIN[0]);
            Console.WriteLine("Empresa de la sesion de " + usuario + ": " + empresa);
        }
        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError){
            Registrar("EjecutarSQL", pDataIN);
            pDataOUT = null;
            pStError = "";
            try{
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ToArray();
                return 0;
            }catch (SqliteException e){
                pStError = e.Message;
                return 1;
            }
        }
        #endregion
    }

    /// <summary>
    /// Sends an error's text as the fault's reason; Mono's own fault for a FaultException can't be
    /// written. An error outside a call, such as a reply to a client that already left, has no
    /// request to answer.
    /// </summary>
    public class Falla : IErrorHandler{
        public bool HandleError(Exception error) { return OperationContext.Current == null; }
        public void ProvideFault(Exception error, MessageVersion version, ref Message fault){
            fault = Message.CreateMessage(version, MessageFault.CreateFault(FaultCode.CreateSenderFaultCode("Falla", "http://kactus"), error.Message), "http://kactus/Falla");
            fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
        }
    }

    /// <summary>
    /// Message formatter of one operation: Mono's WCF ignores [ServiceKnownType], so each part is
    /// read and written with a DataContractSerializer that knows object[].
    /// </summary>
    public class Formato : IOperationBehavior, IDispatchMessageFormatter{
        private const string Ns = "http://kactus";
        private readonly string operacion;
        private readonly Type tipoResultado;
        private readonly ParameterInfo[] entradas, salidas;
        private string accionRespuesta;

        public Formato(OperationDescription descripcion){
            operacion = descripcion.Name;
            tipoResultado = descripcion.SyncMethod.ReturnType;
            var parametros = descripcion.SyncMethod.GetParameters();
            entradas = parametros.Where(p => !p.IsOut).ToArray();
            salidas = parametros.Where(p => p.ParameterType.IsByRef).ToArray();
        }
        private static DataContractSerializer Serializador(Type tipo, string parte){
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, parte, Ns, new[] { typeof(object[]) });
        }

        public void DeserializeRequest(Message message, object[] parameters){
            var lector = message.GetReaderAtBodyContents();
            lector.ReadStartElement(operacion, Ns);
            for (int i = 0; i < entradas.Length; i++){
                parameters[i] = Serializador(entradas[i].ParameterType, entradas[i].Name).ReadObject(lector);
            }
        }
        public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result){
            return Message.CreateMessage(messageVersion, accionRespuesta, new Cuerpo(escritor => {
                escritor.WriteStartElement(operacion + "Response", Ns);
                if (tipoResultado != typeof(void)) { Serializador(tipoResultado, operacion + "Result").WriteObject(escritor, result); }
                for (int i = 0; i < salidas.Length; i++){
                    Serializador(salidas[i].ParameterType, salidas[i].Name).WriteObject(escritor, parameters[i]);
                }
                escritor.WriteEndElement();
            }));
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation){
            accionRespuesta = dispatchOperation.ReplyAction;
            dispatchOperation.Formatter = this;
        }
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters){ }
        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation){ }
        public void Validate(OperationDescription operationDescription){ }

        private class Cuerpo : BodyWriter{
            private readonly Action<XmlDictionaryWriter> escribir;
            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true) { this.escribir = escribir; }
            protected override void OnWriteBodyContents(XmlDictionaryWriter writer) { escribir(writer); }
        }
    }
}
