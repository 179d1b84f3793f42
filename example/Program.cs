// Plays the COM caller of KNmAplva: dotnet run --project example -- HOST PORT USER PASSWORD [SQL]
using System;
using KNmAplvaBD;

var cliente = new KNmAplva();
cliente.Set_Appserver(args[0], args[1]);
// A result of 1 means the login was refused, with the reason in error; otherwise datos holds the
// login data as an object[].
if (cliente.ProgramLogin(new object[] { args[2], args[3] }, out object datos, out string error) == 1){
    Console.WriteLine("Login rechazado: " + error);
    return 1;
}
Console.WriteLine("Login: " + string.Join(", ", (object[])datos));
Console.WriteLine("Fecha del servidor: " + cliente.BuscarFechaServidor());
string sql = args.Length > 4 ? args[4] : "select 'uno', 1 union all select 'dos', 2";
// Without a fifth argument a two-row query runs, and the rows come back as an object[] of
// object[].
if (cliente.EjecutarSQL(new object[] { sql }, out object filas, out error) == 1){
    Console.WriteLine("Error SQL: " + error);
}else{
    foreach (object[] fila in (object[])filas) { Console.WriteLine(string.Join(" | ", fila)); }
}
cliente.Dispose();
return 0;
