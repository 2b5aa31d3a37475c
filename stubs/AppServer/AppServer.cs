// Stand-in for the application server that KEd3esca talks to, not the server: it hosts the
// contract of src/ServiceReference/IKEd3escaWCF.cs over net.tcp and answers from one SQLite
// database in memory and from what earlier calls left.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using KEd3escaBD.ServiceReference;


namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServidorAplicacion : IKEd3escaWCF
    {
        static SqliteConnection conexion;
        static Dictionary<string, object> paquetes;
        static string usuarioValido, claveValida;
        string usuario, empresa;

        static void Main(string[] args) {
            Abrir(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("Escuchando en net.tcp://localhost:" + args[0] + "/IKEd3escaWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the host on the port with a new database; closing the host closes the database.
        /// </summary>
        public static ServiceHost Abrir(int puerto, string usuario, string clave) {
            usuarioValido = usuario;
            claveValida = clave;
            paquetes = new Dictionary<string, object>();
            conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            Consultar("CREATE TABLE SALIDAS (CODIGO, USUARIO); CREATE TABLE PROGRAMAS (CODIGO, RUTA)");
            var host = new ServiceHost(typeof(ServidorAplicacion));
            host.AddServiceEndpoint(typeof(IKEd3escaWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + puerto + "/IKEd3escaWCF");
            var abierta = conexion;
            host.Closed += (s, e) => abierta.Close();
            // Mono's net.tcp listener leaves a TransactionScope on the thread that opens it, and
            // Close completes it; a thread of its own keeps the caller's thread usable.
            Task.Factory.StartNew(host.Open, TaskCreationOptions.LongRunning).Wait();
            return host;
        }

        static object[] Consultar(string sql, params object[] valores) {
            lock (conexion) {
                using (var comando = new SqliteCommand(sql, conexion)) {
                    for (int i = 0; i < valores.Length; i++)
                        comando.Parameters.AddWithValue("@p" + (i + 1), valores[i]);
                    var filas = new List<object>();
                    using (var lector = comando.ExecuteReader()) {
                        while (lector.Read()) {
                            var fila = new object[lector.FieldCount];
                            lector.GetValues(fila);
                            filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                    return filas.ToArray();
                }
            }
        }

        static string Texto(object valor) {
            var arreglo = valor as object[];
            return arreglo == null ? Convert.ToString(valor) : "{" + string.Join(", ", arreglo.Select(Texto)) + "}";
        }

        static void Registrar(string operacion, params object[] argumentos) {
            Console.WriteLine(operacion + "(" + string.Join(", ", argumentos.Select(Texto)) + ")");
        }

        /// <summary>
        /// Prints the call, then refuses it when the session has not logged in.
        /// </summary>
        void Llamada(string operacion, params object[] argumentos) {
            Registrar(operacion, argumentos);
            if (usuario == null)
                throw new FaultException("Sesión no iniciada");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError) {
            Registrar("ProgramLogin", (object)pDataIN);
            if (pDataIN.Length == 2 && Equals(pDataIN[0], usuarioValido) && Equals(pDataIN[1], claveValida)) {
                usuario = usuarioValido;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave no válidos";
            return 1;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData) {
            Llamada("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            lock (paquetes)
                paquetes[ProviderName] = Delta;
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData) {
            Llamada("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            object paquete;
            lock (paquetes) {
                if (!paquetes.TryGetValue(ProviderName, out paquete))
                    throw new FaultException("El proveedor " + ProviderName + " no tiene paquete");
            }
            RecsOut = 1;
            return paquete;
        }

        public object AS_DataRequest(string ProviderName, object[] Data) {
            Llamada("AS_DataRequest", ProviderName, Data);
            return string.Join("|", Data);
        }

        public object AS_GetProviderNames() {
            Llamada("AS_GetProviderNames");
            lock (paquetes)
                return string.Join(",", paquetes.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData) {
            Llamada("AS_GetParams", ProviderName, OwnerData);
            return OwnerData;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) {
            Llamada("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) {
            Llamada("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            Consultar(CommandText);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT) {
            Llamada("Generic", (object)pDataIN);
            pDataOUT = pDataIN.Concat(new object[] { usuario, empresa }).ToArray();
            return pDataOUT.Length;
        }

        public DateTime BuscarFechaServidor() {
            Llamada("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg) {
            Llamada("ActualizarSalidas", pStCodProg);
            Consultar("INSERT INTO SALIDAS (CODIGO, USUARIO) VALUES (@p1, @p2)", pStCodProg, usuario);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT) {
            Llamada("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(codigo => {
                var filas = Consultar("SELECT RUTA FROM PROGRAMAS WHERE CODIGO = @p1", codigo);
                return filas.Length > 0 ? ((object[])filas[0])[0] : "";
            }).ToArray();
        }

        public int GenerarRMT(object[] pDataIN) {
            Llamada("GenerarRMT", (object)pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN) {
            Llamada("AsignaEmpresa", (object)pDataIN);
            empresa = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError) {
            Llamada("EjecutarSQL", (object)pDataIN);
            try {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                pStError = "";
                return 0;
            } catch (SqliteException ex) {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
