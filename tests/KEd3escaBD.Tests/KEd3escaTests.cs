/*
 * Runs KEd3esca end to end against a ServidorAplicacion host, which each test opens on port 8095
 * with the pair ana/secreto. Field initializers run in textual order, so the host is listening
 * before Conectar logs in. Dispose closes the client before the host, and closing the host also
 * closes its in-memory database. Reabrir swaps in a fresh host that has no sessions, tables or
 * stored packets, which imitates a lost server. Server refusals are checked as COMException
 * messages on the client.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KEd3escaBD;
using Xunit;


namespace KEd3escaBD.Tests
{
    /// <summary>
    /// Each test opens the stand-in application server on a fixed local port and a KEd3esca that
    /// has logged in to it, as a client program would.
    /// </summary>
    public class KEd3escaTests : IDisposable
    {
        const int Puerto = 8095;
        /// <summary>
        /// Every test uses the same fixed port, so the host opened here must be closed in Dispose
        /// before the next test class instance opens another.
        /// </summary>
        ServiceHost host = ServidorAplicacion.Abrir(Puerto, "ana", "secreto");
        KEd3esca kEd3esca = Conectar(true);
        object datos, ownerData, parametros;
        string error;
        int cantidad;

        public void Dispose() {
            kEd3esca.Dispose();
            host.Close();
        }

        /// <summary>
        /// With false, the session stays anonymous, and the server answers every call except
        /// ProgramLogin with "Sesión no iniciada".
        /// </summary>
        static KEd3esca Conectar(bool iniciarSesion) {
            var nuevo = new KEd3esca();
            nuevo.Set_Appserver("localhost", Puerto.ToString());
            object usuario;
            string error;
            if (iniciarSesion)
                nuevo.ProgramLogin(new object[] { "ana", "secreto" }, out usuario, out error);
            return nuevo;
        }

        /// <summary>
        /// Abrir resets the server's static packets and database. Clients opened before this point
        /// still hold channels to the closed host.
        /// </summary>
        void Reabrir() {
            host.Close();
            host = ServidorAplicacion.Abrir(Puerto, "ana", "secreto");
        }

        [Fact]
        public void ProgramLogin_sin_arreglo_lanza_COMException() {
            // No server has been set here. A plain string instead of an object array must fail on
            // the client as a COMException.
            Assert.Throws<COMException>(() => new KEd3esca().ProgramLogin("usuario", out datos, out error));
        }

        [Fact]
        public void ProgramLogin_abre_la_sesion_con_el_par_valido() {
            var nuevo = Conectar(false);
            Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => nuevo.BuscarFechaServidor()).Message);
            Assert.Equal(1, nuevo.ProgramLogin(new object[] { "ana", "mala" }, out datos, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            Assert.Equal(0, nuevo.ProgramLogin(new object[] { "ana", "secreto" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, datos);
        }

        [Fact]
        public void AS_GetRecords_devuelve_el_paquete_de_AS_ApplyUpdates() {
            var paquete = new byte[] { 1, 2, 3 };
            // The server returns null, and the client must turn it into DBNull.Value itself, which
            // is why Assert.Same is used.
            Assert.Same(DBNull.Value, kEd3esca.AS_ApplyUpdates("dspA", paquete, -1, out cantidad, ref ownerData));
            Assert.Equal(0, cantidad);
            // The ref argument goes in as "x" and is expected back as "".
            parametros = "x";
            Assert.Equal(paquete, kEd3esca.AS_GetRecords("dspA", -1, out cantidad, 0, null, ref parametros, ref ownerData));
            Assert.Equal(1, cantidad);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void AS_GetProviderNames_nombra_los_proveedores_con_paquete() {
            kEd3esca.AS_ApplyUpdates("dspA", new byte[] { 1 }, -1, out cantidad, ref ownerData);
            kEd3esca.AS_ApplyUpdates("dspB", new byte[] { 2 }, -1, out cantidad, ref ownerData);
            // Names come back comma-joined in the order they were stored: dspA first, then dspB.
            Assert.Equal("dspA,dspB", kEd3esca.AS_GetProviderNames());
        }

        [Fact]
        public void AS_GetParams_AS_RowRequest_y_AS_DataRequest() {
            ownerData = "dueño";
            Assert.Equal("dueño", kEd3esca.AS_GetParams("dspA", ref ownerData));
            Assert.Equal("fila", kEd3esca.AS_RowRequest("dspA", "fila", 1, ref ownerData));
            Assert.Equal("a|b", kEd3esca.AS_DataRequest("dspA", new object[] { "a", "b" }));
            // DBNull.Value as Data is expected to reach the server as nothing to join, giving "".
            Assert.Equal("", kEd3esca.AS_DataRequest("dspA", DBNull.Value));
        }

        [Fact]
        public void AS_Execute_ejecuta_su_comando() {
            kEd3esca.AS_Execute("dspA", "CREATE TABLE NUEVA (A)", ref parametros, ref ownerData);
            Assert.Equal(0, kEd3esca.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM NUEVA" }, out datos, out error));
        }

        [Fact]
        public void Generic_responde_con_usuario_y_empresa() {
            kEd3esca.AsignaEmpresa(new object[] { "01" });
            Assert.Equal(3, kEd3esca.Generic(new object[] { "x" }, out datos));
            Assert.Equal(new object[] { "x", "ana", "01" }, datos);
            // The expected first item is "" where DBNull.Value was passed, followed by the session
            // user and company.
            kEd3esca.Generic(DBNull.Value, out datos);
            Assert.Equal(new object[] { "", "ana", "01" }, datos);
        }

        [Fact]
        public void BuscarFechaServidor_es_el_reloj_del_servidor() {
            Assert.InRange((kEd3esca.BuscarFechaServidor() - DateTime.Now).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void EjecutarSQL_con_parametros_y_con_error() {
            // 2 + 3 comes back from SQLite as the long 5L, and the bound null comes back as null
            // rather than DBNull.
            Assert.Equal(0, kEd3esca.EjecutarSQL(new object[] { "SELECT @p1 + @p2, @p3", 2, 3, null }, out datos, out error));
            Assert.Equal(new object[] { new object[] { 5L, null } }, datos);
            Assert.Equal(1, kEd3esca.EjecutarSQL(new object[] { "SELEC 1" }, out datos, out error));
            Assert.Contains("syntax error", error);
            // A statement that outlasts the call's timeout is reported, not run a second time.
            kEd3esca.EjecutarSQL(new object[] { "CREATE TABLE LENTA (A)" }, out datos, out error);
            // The private field com is read by reflection as the channel, and its timeout is cut
            // to 500 ms. The recursive count to 10,000,000 below outlasts that.
            var canal = (IContextChannel)typeof(KEd3esca).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(kEd3esca);
            canal.OperationTimeout = TimeSpan.FromMilliseconds(500);
            Assert.Contains("El tiempo de inactividad", Assert.Throws<COMException>(() => kEd3esca.EjecutarSQL(new object[] { "INSERT INTO LENTA WITH RECURSIVE C(X) AS (SELECT 1 UNION ALL SELECT X + 1 FROM C WHERE X < 10000000) SELECT MAX(X) FROM C" }, out datos, out error)).Message);
            // The INSERT adds one row holding MAX(X), so a count of 1L shows the statement ran
            // once.
            kEd3esca.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM LENTA" }, out datos, out error);
            Assert.Equal(new object[] { new object[] { 1L } }, datos);
        }

        [Fact]
        public void ActualizarSalidas_registra_la_salida() {
            kEd3esca.ActualizarSalidas("NOM");
            kEd3esca.EjecutarSQL(new object[] { "SELECT CODIGO, USUARIO FROM SALIDAS" }, out datos, out error);
            // The exit row records the session's user, ana, next to the code.
            Assert.Equal(new object[] { new object[] { "NOM", "ana" } }, datos);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_da_la_ruta_de_cada_programa() {
            kEd3esca.EjecutarSQL(new object[] { "INSERT INTO PROGRAMAS VALUES (@p1, @p2)", "NOM", "/nomina" }, out datos, out error);
            kEd3esca.BuscarPathProgramaArreglo(new object[] { "NOM", "OTRO" }, "", "A", "ana", out datos);
            // OTRO has no row in PROGRAMAS, so its path is "".
            Assert.Equal(new object[] { "/nomina", "" }, datos);
        }

        [Fact]
        public void GenerarRMT_cuenta_lo_recibido() {
            Assert.Equal(3, kEd3esca.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void Tras_perder_el_servidor_reconectan_solo_las_llamadas_que_lo_dicen() {
            // After the restart, a second logged-in client stores the packet. The old client must
            // then reach the new host and read it.
            Reabrir();
            Conectar(true).AS_ApplyUpdates("dspA", new byte[] { 7 }, -1, out cantidad, ref ownerData);
            Assert.Equal(new byte[] { 7 }, kEd3esca.AS_GetRecords("dspA", -1, out cantidad, 0, "", ref parametros, ref ownerData));
            Reabrir();
            // Mono reports the lost server as a timeout: EjecutarSQL reconnects, reports it and does
            // not repeat the statement.
            Assert.Throws<COMException>(() => kEd3esca.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Assert.Equal(0, kEd3esca.EjecutarSQL(new object[] { "SELECT 1" }, out datos, out error));
            Reabrir();
            // Generic is not retried: it surfaces the timeout message after the restart.
            Assert.Contains("El tiempo de inactividad", Assert.Throws<COMException>(() => kEd3esca.Generic(new object[0], out datos)).Message);
            Reabrir();
            Assert.Throws<COMException>(() => kEd3esca.AS_Execute("dspA", "SELECT 1", ref parametros, ref ownerData));
        }

        [Fact]
        public void Dispose_cierra_el_canal_aunque_el_servidor_no_este() {
            // After Dispose, calls are expected to fail as COMException instead of reaching the
            // server.
            kEd3esca.Dispose();
            Assert.Throws<COMException>(() => kEd3esca.GenerarRMT(new object[0]));
            var otro = Conectar(false);
            host.Close();
            // Disposing a client whose host is already closed must not throw.
            otro.Dispose();
        }
    }
}
