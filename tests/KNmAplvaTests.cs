using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KNmAplvaBD.Tests{
    /// <summary>
    /// Runs the built stand-in server (stubs/AppServer) with mono on a free loopback port.
    /// </summary>
    public class ServidorFixture : IDisposable{
        /// <summary>
        /// The server is started with this pair, so ProgramLogin succeeds only with exactly these
        /// two values.
        /// </summary>
        public const string Usuario = "prueba", Clave = "clave-prueba";
        /// <summary>
        /// Picked once when the fixture is built; Reiniciar reuses it, so existing clients keep
        /// pointing at the right address after a restart.
        /// </summary>
        public readonly string Puerto = PuertoLibre().ToString();
        /// <summary>
        /// Working directory of the server process, which the server combines with program names in
        /// BuscarPathProgramaArreglo, so a test compares against paths under this folder.
        /// </summary>
        public readonly string Carpeta;
        /// <summary>
        /// Every line the server has printed, appended from the output-reading thread under a lock
        /// on this list; Lineas hands out copies, so callers can count and search without holding
        /// the lock.
        /// </summary>
        private readonly List<string> lineas = new List<string>();
        private Process proceso;

        public ServidorFixture(){
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the test output folder to the one holding the solution file; if no
            // ancestor has it, dir ends up null and the loop throws NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "KNmAplvaBD.slnx"))) { dir = dir.Parent; }
            Carpeta = Path.Combine(dir.FullName, "stubs", "AppServer", "bin");
            Iniciar();
        }
        public static int PuertoLibre(){
            // Port 0 makes the system pick a free port. The listener is stopped at once, so the
            // port is only likely to stay free until the server binds it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }
        private void Iniciar(){
            // Lines from earlier runs are kept across restarts, so the wait starts after them and
            // matches this start's own listening line.
            int desde = Lineas().Count;
            proceso = new Process { StartInfo = new ProcessStartInfo("mono", $"AppServer.exe {Puerto} {Usuario} {Clave}") {
                WorkingDirectory = Carpeta, RedirectStandardOutput = true } };
            // Data is null when the output stream closes. The handler runs on another thread,
            // hence the lock.
            proceso.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (lineas) { lineas.Add(e.Data); } } };
            proceso.Start();
            proceso.BeginOutputReadLine();
            // The server prints this line only after host.Open, so calls made after this returns
            // reach a listening server.
            Esperar("Escuchando", desde);
        }
        public void Reiniciar(){
            // Killing the process drops every open session. Waiting for it to exit keeps the new
            // process from starting while the old one still holds the port.
            proceso.Kill();
            proceso.WaitForExit();
            Iniciar();
        }
        public List<string> Lineas(){
            lock (lineas) { return lineas.ToList(); }
        }
        /// <summary>Waits for a printed line, after line number desde, that contains texto.</summary>
        public void Esperar(string texto, int desde){
            // Polls every 100 ms for up to 300 tries, about 30 seconds, and then asserts, so a
            // line that never comes fails the test instead of hanging it.
            for (int i = 0; i < 300 && !Lineas().Skip(desde).Any(l => l.Contains(texto)); i++) { Thread.Sleep(100); }
            Assert.Contains(Lineas().Skip(desde), l => l.Contains(texto));
        }
        public void Dispose(){
            proceso.Kill();
        }
    }

    public class KNmAplvaTests : IClassFixture<ServidorFixture>{
        private readonly ServidorFixture srv;
        public KNmAplvaTests(ServidorFixture srv) { this.srv = srv; }

        /// <summary>
        /// Every test that needs a session uses this, because the server refuses every operation
        /// except ProgramLogin on a session without a login.
        /// </summary>
        private KNmAplva Conectado(){
            var cliente = new KNmAplva();
            cliente.Set_Appserver("localhost", srv.Puerto);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { ServidorFixture.Usuario, ServidorFixture.Clave }, out _, out _));
            return cliente;
        }
        /// <summary>
        /// The statement goes first in pDataIN and its bound values follow. The helper asserts a
        /// result of 0 and returns the rows; it is also used for statements such as create or
        /// insert, which give no rows on the server.
        /// </summary>
        private static object[] Filas(KNmAplva cliente, params object[] sql){
            Assert.Equal(0, cliente.EjecutarSQL(sql, out object filas, out _));
            return (object[])filas;
        }

        [Fact]
        public void Set_Appserver_dirige_las_llamadas_a_ese_host_y_puerto(){
            using var cliente = new KNmAplva();
            // Nothing listens on a freshly picked free port, so the call must fail and surface as
            // COMException; the same client then works once it is pointed at the real port.
            cliente.Set_Appserver("localhost", ServidorFixture.PuertoLibre().ToString());
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
            cliente.Set_Appserver("localhost", srv.Puerto);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { ServidorFixture.Usuario, ServidorFixture.Clave }, out object datos, out _));
            Assert.Equal(new object[] { ServidorFixture.Usuario }, datos);
        }

        [Fact]
        public void ProgramLogin_da_0_y_los_datos_o_1_y_la_razon(){
            using var cliente = new KNmAplva();
            cliente.Set_Appserver("localhost", srv.Puerto);
            // A wrong password gives 1 and the server's reason, which ends with the user name.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { ServidorFixture.Usuario, "otra" }, out _, out string error));
            Assert.Equal("Usuario o clave invalidos: " + ServidorFixture.Usuario, error);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { ServidorFixture.Usuario, ServidorFixture.Clave }, out object datos, out error));
            Assert.Equal(new object[] { ServidorFixture.Usuario }, datos);
            Assert.Equal("", error);
        }

        [Fact]
        public void Generic_devuelve_la_respuesta_y_envia_DBNull_como_vacio(){
            using var cliente = Conectado();
            // The server echoes the array and returns its length, here 2.
            Assert.Equal(2, cliente.Generic(new object[] { "a", 7 }, out object salida));
            Assert.Equal(new object[] { "a", 7 }, salida);
            // DBNull is expected to reach the server as a one-element array holding an empty
            // string, hence the count of 1.
            Assert.Equal(1, cliente.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_el_reloj_del_servidor(){
            // One second of slack each way covers the round trip, since client and server read the
            // same machine clock.
            var antes = DateTime.Now.AddSeconds(-1);
            using var cliente = Conectado();
            var fecha = cliente.BuscarFechaServidor();
            Assert.InRange(fecha, antes, DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void ActualizarSalidas_llega_con_el_usuario_de_la_sesion(){
            // Counted before the login, so Esperar matches only this test's lines. The server
            // prints the session's user in brackets, so a match also shows the call ran in the
            // logged-in session.
            int desde = srv.Lineas().Count;
            using var cliente = Conectado();
            cliente.ActualizarSalidas("NOM001");
            srv.Esperar("ActualizarSalidas [" + ServidorFixture.Usuario + "] {NOM001}", desde);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_da_una_ruta_por_programa(){
            using var cliente = Conectado();
            cliente.BuscarPathProgramaArreglo(new object[] { "nomina", "cartera" }, "", "A", ServidorFixture.Usuario, out object rutas);
            // The server combines its working directory with each name plus .exe; the other
            // arguments don't change the result.
            Assert.Equal(new object[] { Path.Combine(srv.Carpeta, "nomina.exe"), Path.Combine(srv.Carpeta, "cartera.exe") }, rutas);
        }

        [Fact]
        public void GenerarRMT_devuelve_el_resultado_del_servidor(){
            using var cliente = Conectado();
            Assert.Equal(3, cliente.GenerarRMT(new object[] { "rmt", 2026, 12 }));
        }

        [Fact]
        public void AsignaEmpresa_queda_en_la_sesion(){
            int desde = srv.Lineas().Count;
            using var cliente = Conectado();
            cliente.AsignaEmpresa(new object[] { "EMP07" });
            // AsignaEmpresa returns nothing, so the server's printed line, built from the
            // session's user and stored company, is the only thing to check.
            srv.Esperar("Empresa de la sesion de " + ServidorFixture.Usuario + ": EMP07", desde);
        }

        [Fact]
        public void EjecutarSQL_da_0_y_las_filas_o_1_y_el_error(){
            using var cliente = Conectado();
            // Values bind to the ? marks in order: x and 21 * 2 = 42, then y and 8. SQLite gives
            // integers back as long, hence 42L and 8L.
            Assert.Equal(new object[] { new object[] { "x", 42L }, new object[] { "y", 8L } },
                Filas(cliente, "select ?, ? * 2 union all select ?, ?", "x", 21, "y", 8));
            // The misspelled keyword makes SQLite throw, and the server turns that into 1 and
            // SQLite's message.
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "selec 1" }, out _, out string error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void Lectura_de_proveedor_devuelve_nombres_parametros_registros_fila_y_datos(){
            using var cliente = Conectado();
            Filas(cliente, "create table clientes (id integer, nombre text)");
            Filas(cliente, "insert into clientes values (?, ?), (?, ?)", 1, "uno", 2, "dos");
            // parametros = 0 binds to the ? in the query below, so id > 0 keeps both rows; after
            // the call the test expects the ref argument back as an empty string.
            object dueno = null, parametros = 0;
            // The answer is one comma-separated text naming every table, including tables other
            // tests created, so only membership is checked.
            Assert.Contains("clientes", ((string)cliente.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "id", "nombre" }, cliente.AS_GetParams("clientes", ref dueno));
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, "dos" } },
                cliente.AS_GetRecords("clientes", -1, out int cuantos, 0, "select * from clientes where id > ?", ref parametros, ref dueno));
            Assert.Equal(2, cuantos);
            Assert.Equal("", parametros);
            // The server returns the row whose first column, compared as text, equals the
            // requested 2.
            Assert.Equal(new object[] { 2L, "dos" }, cliente.AS_RowRequest("clientes", 2, 0, ref dueno));
            Assert.Equal(new object[] { "pedir", 3 }, cliente.AS_DataRequest("clientes", new object[] { "pedir", 3 }));
        }

        [Fact]
        public void AS_GetRecords_envia_el_comando_nulo_como_vacio_y_DBNull_como_un_valor(){
            using var cliente = Conectado();
            Filas(cliente, "create table productos (id integer)");
            Filas(cliente, "insert into productos values (5), (6)");
            // A null CommandText must reach the server as an empty string, which makes it read the
            // whole table. The DBNull Params is sent as a value, and Count 1 keeps only the first
            // of the two rows.
            object dueno = null, parametros = DBNull.Value;
            Assert.Equal(new object[] { new object[] { 5L } }, cliente.AS_GetRecords("productos", 1, out int cuantos, 0, null, ref parametros, ref dueno));
            Assert.Equal(1, cuantos);
        }

        [Fact]
        public void Escritura_de_proveedor_llega_al_servidor(){
            using var cliente = Conectado();
            Filas(cliente, "create table pedidos (id integer, valor integer)");
            object dueno = null, parametros = 1;
            // The server inserts each row with one ? per value and returns null when no insert
            // fails; the client is expected to hand that back as DBNull.Value.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("pedidos", new object[] { new object[] { 1, 10 }, new object[] { 2, 20 } }, 0, out int errores, ref dueno));
            Assert.Equal(0, errores);
            // parametros = 1 binds to the ?, deleting the row with id 1 and leaving only the one
            // with id 2.
            cliente.AS_Execute("pedidos", "delete from pedidos where id = ?", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { 2L, 20L } }, Filas(cliente, "select * from pedidos"));
        }

        [Fact]
        public void Tras_perder_la_conexion_reconecta_repite_el_login_y_la_llamada(){
            using var sql = Conectado();
            using var registros = Conectado();
            var generico = Conectado();
            var ejecutar = Conectado();
            // The restart drops all four sessions. EjecutarSQL and AS_GetRecords are then expected
            // to reconnect, log in again and repeat the call, while Generic and AS_Execute are
            // expected to fail with COMException.
            srv.Reiniciar();
            int desde = srv.Lineas().Count;
            Assert.Equal(new object[] { new object[] { 7L } }, Filas(sql, "select ?", 7));
            object dueno = null, parametros = 3;
            Assert.Equal(new object[] { new object[] { 3L } }, registros.AS_GetRecords("", -1, out _, 0, "select ?", ref parametros, ref dueno));
            srv.Esperar("AS_GetRecords", desde);
            // One new login for each of the two clients that reconnected, counted from after the
            // restart.
            Assert.Equal(2, srv.Lineas().Skip(desde).Count(l => l.StartsWith("ProgramLogin")));
            var e = Assert.Throws<COMException>(() => generico.Generic(new object[] { 1 }, out _));
            // Generic is expected to report the inactivity-timeout text instead of repeating the
            // call.
            Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
            Assert.Throws<COMException>(() => ejecutar.AS_Execute("", "select 1", ref parametros, ref dueno));
        }

        [Fact]
        public void Tras_un_timeout_no_reenvia_la_escritura_que_el_servidor_ya_aplico(){
            using var lento = Conectado();
            using var actualiza = Conectado();
            using var ejecuta = Conectado();
            Filas(lento, "create table abonos (id integer)");
            int desde = srv.Lineas().Count;
            // A recursive count to twenty million holds the server's database lock for a while;
            // later calls from other sessions wait behind it.
            var ocupado = Task.Run(() => Filas(lento, "with recursive c(n) as (select 1 union all select n + 1 from c where n < 20000000) select count(*) from c"));
            // Waiting for the server to print the query ensures the lock is already taken before
            // the timed calls start.
            srv.Esperar("with recursive", desde);
            object dueno = null;
            // With a 0.2-second reply limit, the call times out while its insert is still waiting
            // for the lock on the server.
            Plazo(actualiza);
            // The insert is queued on the server and runs once the slow query ends. The client
            // must report the timeout and not resend it, or abonos would end up holding id 1
            // twice.
            var e = Assert.Throws<COMException>(() => actualiza.AS_ApplyUpdates("abonos", new object[] { new object[] { 1 } }, 0, out _, ref dueno));
            Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
            Plazo(ejecuta);
            e = Assert.Throws<COMException>(() => ejecuta.EjecutarSQL(new object[] { "insert into abonos values (2)" }, out _, out _));
            Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
            ocupado.Wait();
            // Both queued writes have run exactly once after the slow query, giving ids 1 and 2.
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, Filas(lento, "select id from abonos order by id"));
        }
        /// <summary>Gives the client's channel a reply timeout of a fifth of a second.</summary>
        private static void Plazo(KNmAplva cliente){
            // Reads the private field com of KNmAplva by reflection and treats it as a WCF
            // channel, so renaming or retyping that field breaks this helper.
            var canal = typeof(KNmAplva).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            ((System.ServiceModel.IContextChannel)canal).OperationTimeout = TimeSpan.FromSeconds(0.2);
        }

        [Fact]
        public void Una_falla_del_servidor_llega_como_COMException_con_su_texto(){
            using var cliente = new KNmAplva();
            cliente.Set_Appserver("localhost", srv.Puerto);
            var e = Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
            // The server's fault text must arrive unchanged as the exception's message.
            Assert.Equal("Sesion sin login: BuscarFechaServidor no se atiende", e.Message);
        }

        [Fact]
        public void Dispose_cierra_el_canal_y_aborta_uno_fallido(){
            var cliente = Conectado();
            cliente.Dispose();
            // After Dispose a call is expected to fail with a COMException whose text names
            // ObjectDisposedException.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => cliente.BuscarFechaServidor()).Message);
            // Set_Appserver after Dispose is expected to give the client a new channel. Calling a
            // port nobody listens on leaves that channel failed, and the second Dispose must still
            // return without throwing.
            cliente.Set_Appserver("localhost", ServidorFixture.PuertoLibre().ToString());
            Assert.Throws<COMException>(() => cliente.BuscarFechaServidor());
            cliente.Dispose();
        }
    }
}
