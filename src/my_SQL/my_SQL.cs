/*
 * Wraps one MySQL connection with helpers that build INSERT, REPLACE, UPDATE, DELETE and SELECT
 * text from caller-supplied table, column and clause strings, binding row values as @valueN
 * parameters. Query fills a DataTable and keeps its rows and counts in fields, so GetValue and
 * RowCount only reflect the most recent successful Query. Connection failures in the first
 * constructor and query failures in Query are shown to the user in a message box. Disposing the
 * object closes the connection, including one handed in from elsewhere.
 */
using System;

using MySql.Data.MySqlClient;
using System.Windows.Forms;
using System.Data;

namespace my_SQL
{
    internal class my_SQL : IDisposable
    {
        private MySqlDataAdapter da;
        private DataTable dt;
        /// <summary>
        /// Rows of the last Query, read by GetValue; emptied when a query fails.
        /// </summary>
        private DataRow[] currentRows;
        private MySqlConnection myConn;

        private string _ServerName, _Port, _User, _Password, _Database;
        public int RowCount, ColumnCount;

        private void CloseConnection()
        {
            myConn.Close();
        }


        public string ServerName
        {
            get { return _ServerName; }
        }
        public string Port
        {
            get { return _Port; }
        }
        public string User
        {
            get { return _User; }
        }
        public string Password
        {
            get { return _Password; }
        }

        public MySqlConnection GetConnection()
        {
            return myConn;
        }

        /// <summary>
        /// Opens the connection at once. The credentials are stored only after Open succeeds; on
        /// failure the error is shown and then rethrown.
        /// </summary>
        public my_SQL(string Server, string Port, string User, string Password, string Database)
        {
            try
            {
                myConn = new MySqlConnection("Data Source = " + Server +
                    ";Port = " + Port + ";uid = " + User + ";password = " + Password + ";database = " + Database + "");

                myConn.Open();

                this._ServerName = Server;
                this._Port = Port;
                this._User = User;
                this._Password = Password;
                this._Database = Database;

            }
            catch (MySqlException e)
            {
                mysqlerrorhandler(e);
                throw;
            }
        }

        /// <summary>
        /// Uses the given connection as is, without opening it, and leaves the server, port, user
        /// and password properties null.
        /// </summary>
        public my_SQL(MySqlConnection ThisConn)
        {
            myConn = ThisConn;
        }

        public void Insert(string Table, string Columns, string[] Values, bool allowDuplicates)
        {

            string Valueses = null;
            MySqlCommand myCommand = new MySqlCommand();
            
            // The loop stops through the break once the last value has been bound.
            for (int ijk = 0; 0 < Values.Length; ijk++)
			{
                string paramName = "@value" + ijk;
                Valueses = Valueses + paramName;
                // A null value is bound as an empty string rather than DBNull.
                myCommand.Parameters.AddWithValue(paramName, Values[ijk] ?? "");
                if(ijk != Values.Length - 1)
                    Valueses = Valueses + ",";
                if (ijk >= Values.Length - 1)
                    break;



            }

            Valueses = Valueses + ")";
            myCommand.CommandText = "INSERT INTO " + Table + " (" + Columns +
                ") VALUES (" + Valueses;
            myCommand.Connection = myConn;
            myCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Splits on every comma, so a value that contains a comma becomes two values and shifts
        /// against the columns.
        /// </summary>
        public void Insert(string Table, string Columns, string Values, bool allowDuplicates)
        {
            string[] valueArray = Values.Split(',');
            Insert(Table, Columns, valueArray, allowDuplicates);

        }

        public void Update(string Table, string Columns, string Values, string WhereString)
        {
            
            string myString = "UPDATE " + Table + " SET ";
            string[] valueArray = Values.Split(',');
            string[] columnArray = Columns.Split(',');
            MySqlCommand myCommand = new MySqlCommand();

            // Pairs columns and values by position. For example, Columns "a,b" and Values "1,2"
            // give "UPDATE T SET a= @value0 ,b= @value1 WHERE x".
            for (int ijk = 0; ijk < valueArray.Length; ijk++)
            {
                string paramName = "@value" + ijk;
                myString = myString + columnArray[ijk] + "= " + paramName + " ";
                myCommand.Parameters.AddWithValue(paramName, valueArray[ijk]);
                if (ijk != valueArray.Length - 1)
                    myString = myString + ",";
                if (ijk >= valueArray.Length - 1)
                    break;
            }

            myString = myString + "WHERE " + WhereString;
            myCommand.CommandText = myString;
            myCommand.Connection = myConn;
            myCommand.ExecuteNonQuery();
        }

        public void Delete(string Table, string WhereString)
        {
            string myString = "DELETE QUICK from " + Table;
            myString = myString + " WHERE " + WhereString;
            MySqlCommand myCommand = new MySqlCommand(myString, myConn);
            myCommand.ExecuteNonQuery();
        }

        public DataTable Query(string Columns, string Tables, string Criteria, string Order)
        {

            string Query1;
            Query1 = "select " + Columns + " from " + Tables;

            // An empty Criteria or Order drops that clause, but a null one throws on Length.
            if (Criteria.Length != 0)
                Query1 += " where " + Criteria;

            if (Order.Length != 0)
                Query1 += " order by " + Order;

            try
            {
                // Fresh adapter and table on each call, so earlier results are replaced, not
                // merged.
                da = new MySqlDataAdapter(Query1, myConn);
                dt = new DataTable();
                da.Fill(dt);

                currentRows = dt.Select("", "", DataViewRowState.CurrentRows);

                RowCount = currentRows.Length;
                ColumnCount = dt.Columns.Count;
                return dt;

            }
            catch (MySql.Data.MySqlClient.MySqlException e)
            {
                // ColumnCount keeps its previous value here, and the caller gets null rather than
                // an exception.
                RowCount = 0;
                currentRows = new DataRow[0];
                mysqlerrorhandler(e);
            }
            return null;
        }
        /// <summary>
        /// Column index comes first, then row index, both into the rows of the last Query.
        /// </summary>
        public object GetValue(int Col, int Row)
        {
            return currentRows[Row].ItemArray[Col];
        }

        public int Write(bool newRecord, string Tablename, string ColumnNames, string Values, string WHERE)
        {
            string strng;
            string Valueses = null;
            string[] valueArray = Values.Split(',');
            MySqlCommand cmd = new MySqlCommand();

            for (int ijk = 0; ijk < valueArray.Length; ijk++)
            {
                string paramName = "@value" + ijk;
                Valueses = Valueses + paramName;
                cmd.Parameters.AddWithValue(paramName, valueArray[ijk]);
                if (ijk != valueArray.Length - 1)
                    Valueses = Valueses + ",";
            }
            // REPLACE INTO removes any existing row with the same primary or unique key before
            // inserting, so the affected-row count can be 2 for one replaced row.
            if (newRecord == true)
                strng = "INSERT INTO " + Tablename + "(" + ColumnNames + ") VALUES (" + Valueses + ") ";
            else
                strng = "REPLACE INTO " + Tablename + "(" + ColumnNames + ") VALUES (" + Valueses + ") ";

            cmd.CommandText = strng;
            cmd.Connection = myConn;
            return cmd.ExecuteNonQuery();
        }

        public string DateTime()
        {
            // Local variables shadow the fields, so this call leaves the state from Query
            // untouched.
            MySqlDataAdapter da = new MySqlDataAdapter("SELECT DATE_FORMAT(CURDATE(),'%Y/%m/%d'),CURTIME()", myConn);
            DataTable dt = new DataTable();
            da.Fill(dt);

            DataRow[] currentRows = dt.Select("", "", DataViewRowState.CurrentRows);
            // Date in the DATE_FORMAT pattern above, a space, then the server's current time.
            return currentRows[0].ItemArray[0] + " " + currentRows[0].ItemArray[1];
        }

        private void mysqlerrorhandler(MySqlException ex)
        {
            MessageBox.Show(ex.Number + " - " + ex.Message);            
        }


        /// <summary>
        /// The connection is closed only on an explicit Dispose; no finalizer is declared.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                myConn.Close();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


    }//Class closes here
}//Namespace Closes here
