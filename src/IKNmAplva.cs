/*
 * Declares, under a fixed GUID, the COM interface that exposes the application operations.
 * Set_Appserver chooses the server and port, ProgramLogin opens the session, and the other methods
 * pass object arrays or strings to the server and return its results.
 */
using System;
using System.Runtime.InteropServices;
using Midas;

namespace KNmAplvaBD{
    [ComVisible(true), Guid("C7AD749B-3CAC-4491-9B46-BF98996E0708")]
    public interface IKNmAplva {
        void Set_Appserver(string pStServidor, string pStPuerto);   
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma,  string pStParams,  string pStTipUsua,  string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
