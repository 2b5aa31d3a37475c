/*
 * Drives KEd3esca as a client program would, from four arguments: host, port, user and password.
 * It points the object at the server and logs in, stopping on a nonzero code. It then reads the
 * server date, picks company "01", creates, fills and lists a table through EjecutarSQL, and
 * stores a packet with AS_ApplyUpdates that it reads back with AS_GetRecords under the same
 * provider name.
 */
using System;
using System.Text;
using KEd3escaBD;


namespace Example
{
    /// <summary>
    /// Uses KEd3esca as a client program would. Arguments: host port user password.
    /// </summary>
    class Program
    {
        static void Main(string[] args) {
            using (var kEd3esca = new KEd3esca()) {
                kEd3esca.Set_Appserver(args[0], args[1]);
                object datos;
                string error;
                // User and password travel together in one object array. Only a code of 0 lets the
                // next line read datos as an array and print its first item.
                int codigo = kEd3esca.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
                Console.WriteLine("ProgramLogin: " + codigo + (codigo == 0 ? " " + ((object[])datos)[0] : " " + error));
                if (codigo != 0)
                    return;
                Console.WriteLine("BuscarFechaServidor: " + kEd3esca.BuscarFechaServidor());
                kEd3esca.AsignaEmpresa(new object[] { "01" });
                Console.WriteLine("AsignaEmpresa: 01");

                kEd3esca.EjecutarSQL(new object[] { "CREATE TABLE CIUDADES (CODIGO, NOMBRE)" }, out datos, out error);
                // The values after the statement fill @p1 to @p4 in order, here 1, "Bogotá", 2 and
                // "Cali", as the tests' parameter case shows.
                kEd3esca.EjecutarSQL(new object[] { "INSERT INTO CIUDADES VALUES (@p1, @p2), (@p3, @p4)", 1, "Bogotá", 2, "Cali" }, out datos, out error);
                codigo = kEd3esca.EjecutarSQL(new object[] { "SELECT CODIGO, NOMBRE FROM CIUDADES ORDER BY CODIGO" }, out datos, out error);
                Console.WriteLine("EjecutarSQL: " + codigo + " " + error);
                foreach (object[] fila in (object[])datos)
                    Console.WriteLine("  " + fila[0] + " " + fila[1]);

                int errores;
                object ownerData = null;
                var resultado = kEd3esca.AS_ApplyUpdates("dspCiudades", Encoding.UTF8.GetBytes("paquete de ciudades"), -1, out errores, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: errores " + errores + ", resultado " + (resultado is DBNull ? "DBNull" : resultado));
                int registros;
                object parametros = DBNull.Value;
                // This uses the provider name given to AS_ApplyUpdates above. The cast to byte[]
                // holds only when the server returns the packet stored there.
                var paquete = (byte[])kEd3esca.AS_GetRecords("dspCiudades", -1, out registros, 0, null, ref parametros, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + registros + " " + Encoding.UTF8.GetString(paquete));
            }
            Console.WriteLine("Dispose: hecho");
        }
    }
}
