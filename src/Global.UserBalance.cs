/*
 * Looks up one user's balance, credit limit and held balance through the GetUserBalanceNew stored
 * procedure, using the class's conString, isTrace and Log members. It returns the three amounts
 * joined with "!#!", an empty string when the procedure returns no rows, or "error" when any
 * exception occurs. Each outcome is written to the log, and the finally block closes the
 * connection on every path.
 */
using System;


using System.ComponentModel.Design;

using System.Data;

using System.Data.SqlClient;




using System.Net.Mail;

using System.Net.Sockets;



using System.Web.Services;

using System.Windows.Forms;

using System.Net.Security;


using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.File;


using Microsoft.WindowsAzure.Storage.Auth;

using PdfSharp.Pdf;
using PdfSharp.Drawing;

using System.Dynamic;
using System.Web.Helpers;


namespace elriDor
{
    partial class Global
    {
        //Utilities

        public string getUserBalance(int userID)
        {

            SqlCommand command = null;
            SqlConnection myConnection = null;
            SqlDataReader dr = null;

            try
            {
                string userBalance = "";

                Log("getUserBalance", "START", ($"userID : {userID}"), DateTime.Now);

                myConnection = new SqlConnection(conString);
                command = new SqlCommand();
                command.Connection = myConnection;

                if (myConnection != null)
                {

                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }

                // Both branches open the connection; tracing only adds a log entry before the
                // open.
                if (this.isTrace)
                {
                    Log("getUserBalance", "DBConnection", ("Opened"), DateTime.Now);
                    myConnection.Open();
                }
                else myConnection.Open();



                command.CommandText = "GetUserBalanceNew";

                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Clear();

                command.Parameters.AddWithValue("@UserID", userID);


                decimal Balance;
                Balance = 0;

                decimal HeldBalance;
                HeldBalance = 0;
                decimal CreditLimit;
                CreditLimit = 0;


                dr = command.ExecuteReader();
                int RowsCount = 0;


                if (dr.HasRows)
                {
                    // If the procedure returns several rows, each row overwrites the three
                    // amounts, so the last row wins. A NULL column becomes an empty string, which
                    // decimal.Parse rejects, and control passes to the catch block.
                    while (dr.Read())
                    {
                        RowsCount++;



                        Balance = decimal.Parse(dr["Balance"].ToString());
                        HeldBalance = decimal.Parse(dr["HeldBalance"].ToString());
                        CreditLimit = decimal.Parse(dr["CreditLimit"].ToString());


                    }
                }

                myConnection.Close();
                if (this.isTrace)
                {
                    Log("getUserBalance", "DBConnection", ("Closed"), DateTime.Now);
                }

                // The output order is balance, credit limit, then held balance, not the order they
                // were read. For example, 1250.5, 500 and 20 give "1250.50!#!500.00!#!20.00".
                if (RowsCount >= 1)
                {

                    userBalance = Balance.ToString("0.00") + "!#!" + CreditLimit.ToString("0.00") + "!#!" + HeldBalance.ToString("0.00");
                }
                else
                {
                    userBalance = "";
                }


                Log("getUserBalance", "END", ($"RowsCount : {RowsCount}, userBalance : {Balance}, heldBalance : {HeldBalance}, CreditLimit:{CreditLimit}, returned balance : {userBalance}"), DateTime.Now);
                return userBalance;


            }
            catch (Exception ee)
            {
                // Returning "error" instead of rethrowing lets callers tell a failure apart from
                // the empty string that means no rows.
                Log("getUserBalance", "ERROR", ("Exception message : " + ee.Message), DateTime.Now);

                return "error";
            }
            finally
            {
                // This close covers exceptions thrown after Open and before the normal close in
                // the try block.
                if (myConnection != null)
                {
                    if (myConnection.State == ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                }
            }
        }

    }
}
