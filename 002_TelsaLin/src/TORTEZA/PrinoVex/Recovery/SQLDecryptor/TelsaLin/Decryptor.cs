/*
 * Defines an abstract base for decryptors. Subclasses supply Connect, Decrypt,
 * DecryptForDatabaseTrigger and Export. The base holds protected connection, command, reader and
 * process fields, which the constructor sets to null, and one logger shared by all subclasses,
 * which the static constructor sets up.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using log4net;
using System.Diagnostics;



namespace TORTEZA.PrinoVex.Recovery.SQLDecryptor.TelsaLin
{
	public abstract class Decryptor
	{
		protected SqlConnection m_objSQlConn;
		protected SqlConnection m_objSQLTargetConn;
		protected SqlCommand m_objSQLCmd;
		protected SqlCommand m_objSQLTargetCmd;
		protected SqlDataReader m_objSQLDataReader;
		protected Process m_objProcess;
		/// <summary>
		/// Shared across all subclasses; the static constructor assigns it before the first
		/// instance is created or any static member is used.
		/// </summary>
		public static ILog m_objLogFile;
		
		public Decryptor()
		{
			m_objSQlConn = null;
			m_objSQLTargetConn = null;
			m_objSQLCmd = null;
			m_objSQLTargetCmd = null;
			m_objSQLDataReader = null;
			m_objProcess = null;		
		}
        public abstract bool Connect();
        public abstract bool Decrypt(ref string p_strObjectName, ref string p_strNumber, string p_strType, out string p_strOutput);
		/// <summary>
		/// f_intTotalobj is 0 when a caller omits it.
		/// </summary>
		public abstract void Export(ref Hashtable p_lstChkedExportObjs, string p_strType, out System.Collections.Generic.Dictionary<string, string> f_listFailedObjs, out System.Collections.Generic.List<string> f_listSuccessfullObjs, int f_intTotalobj=0);
        public abstract bool DecryptForDatabaseTrigger(ref string p_strObjectName, ref string p_strNumber, string p_strType, out string p_strOutput);

        static Decryptor()
        {
            m_objLogFile = LogManager.GetLogger("SQL Decryptor Reader");
        }
    } 

}
