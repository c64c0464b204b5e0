using MerchantBackOffice;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace elriDor
{
    partial class Global
    {

        public void Log(String eventName, String eventType, String description, DateTime date)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            try
            {
                con = new SqlConnection(LogConString);
                cmd = new SqlCommand();

                String q = "insert into SOExec_Logs (srv_Name,eventName,eventType,description,date) values (@srv_Name,@eventName,@eventType,@description,@date) ";

                cmd.CommandText = q;
                cmd.Connection = con;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srv_Name", srvName);
                cmd.Parameters.AddWithValue("@eventName", eventName);
                cmd.Parameters.AddWithValue("@eventType", eventType);
                cmd.Parameters.AddWithValue("@description", description);
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
                con.Open();
                int y = cmd.ExecuteNonQuery();
                con.Close();
                if (y != 1)
                    while (logTextFile(eventName, eventType, description, date)) { };



            }
            catch (Exception ex)
            {
                logTextFile("ERROR", "Exception in LogService Function", ex.Message, DateTime.Now);
                while (logTextFile(eventName, eventType, description, date)) { };
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        public Boolean logTextFile(String eventName, String eventType, String description, DateTime date)
        {
            Boolean r;

            try
            {

                String parentDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                String fullFolderPath = (parentDirectory + "/" + "SOExec_Logs/" + DateTime.Now.ToString("yyyy")) + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                Directory.CreateDirectory(fullFolderPath);
                String filepath = fullFolderPath + "/" + DateTime.Now.ToString("dd") + ".txt";


                FileStream fs = new FileStream(filepath, FileMode.Append, FileAccess.Write);

                StringBuilder s = new StringBuilder();

                s.Append("eventName : ").Append(eventName).Append(", eventType : ").Append(eventType).Append(", description : \"").Append(description).Append("\", date : ").Append(date);

                // Create a StreamWriter from FileStream and open the file for writing
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.WriteLine(s.ToString());
                m_streamWriter.Close();

                r = false;


            }
            catch (Exception)
            {
                r = true;
            }
            return r;

        }

        public List<elriDor.Model.StandingOrder> getPendingStandingOrders()
        {
            elriDor.Model.StandingOrder SO = null;
            List<elriDor.Model.StandingOrder> SOsList = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            AESEncDecryption aes = new AESEncDecryption();

            try
            {
                Log("getPendingStandingOrders", "START", "No Parameters", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                SOsList = new List<elriDor.Model.StandingOrder>();

                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = "GetPendingStandingOrders";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        SO = new elriDor.Model.StandingOrder();
                      
                        SO.MerchantID = dr["MerchantID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["MerchantID"].ToString());
                        SO.ID = dr["ID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["ID"].ToString());
                        SO.MerchantSOID = dr["MerchantSOID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["MerchantSOID"].ToString());
                        SO.IBAN = dr["IBAN"] == System.DBNull.Value ? "" : dr["IBAN"].ToString();
                        SO.SOType = dr["SOType"] == System.DBNull.Value ? "" : dr["SOType"].ToString();
                        SO.TotalAmount = dr["TotalAmount"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["TotalAmount"].ToString());
                        SO.TotalFee = dr["TotalFee"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["TotalFee"].ToString());
                        SO.TotalNbrOfRecords = dr["TotalNbrOfRecords"] == System.DBNull.Value ? 0 : Int32.Parse(dr["TotalNbrOfRecords"].ToString());
                        SO.MapToTrans = dr["MapToTrans"] == System.DBNull.Value ? "" : dr["MapToTrans"].ToString();
                        SO.XLSFilePath = dr["XLSFilePath"] == System.DBNull.Value ? "" : dr["XLSFilePath"].ToString();
                        SO.DateCreated = dr["DateCreated"] == System.DBNull.Value ? DateTime.MinValue : dr["DateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["DateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        SO.IsExecuted = dr["IsExecuted"] == System.DBNull.Value ? false : bool.Parse(dr["IsExecuted"].ToString());
                        SO.SOUniqueNumber = dr["SOUniqueNumber"] == System.DBNull.Value ? "" : dr["SOUniqueNumber"].ToString();
                        SO.PaymentId = dr["PaymentId"] == System.DBNull.Value ? "" : dr["PaymentId"].ToString();
                        SO.PaymentStatus = dr["PaymentStatus"] == System.DBNull.Value ? "" : dr["PaymentStatus"].ToString();
                        SO.TotalCommission = dr["TotalCommission"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["TotalCommission"].ToString());


                        SOsList.Add(SO);
                    }
                }

                con.Close();

                if (isTrace)
                {
                    Log("getPendingStandingOrders", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getPendingStandingOrders", "END", "List size : " + SOsList.Count, DateTime.Now);
                return SOsList;
            }
            catch (Exception e)
            {
                Log("getPendingStandingOrders", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        public List<elriDor.Model.SOPaymentRecord> getMerchantPaymentsHistory(String SOType)
        {
            elriDor.Model.SOPaymentRecord SO = null;
            List<elriDor.Model.SOPaymentRecord> SOsList = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            AESEncDecryption aes = new AESEncDecryption();

            try
            {
                Log("getMerchantPaymentsHistory", "START", "SOType : " + SOType, DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                SOsList = new List<elriDor.Model.SOPaymentRecord>();

                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                { Log("getMerchantPaymentsHistory", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = "GetMerchantPaymentsHistory";
                cmd.CommandTimeout = 1800;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@SOType", SOType);

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        SO = new elriDor.Model.SOPaymentRecord();

                        SO.MerchantID = dr["MerchantID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["MerchantID"].ToString());
                        SO.SOID = dr["SOID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["SOID"].ToString());
                        SO.Amount = dr["CrAmount"] == System.DBNull.Value ? "" : dr["CrAmount"].ToString();
                        SO.BeneficiaryAccount = aes.AesDecryptString(dr["iban"] == System.DBNull.Value ? "" : dr["iban"].ToString(), "<IBAN_AES_KEY>");
                        SO.BeneficiaryName = dr["Name"] == System.DBNull.Value ? "" : dr["Name"].ToString();
                        SO.Country = dr["country"] == System.DBNull.Value ? "" : dr["country"].ToString();
                        SO.Currency = dr["currency"] == System.DBNull.Value ? "" : dr["currency"].ToString();
                        SO.Commission = dr["commission"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["commission"].ToString());
                        SO.Tips = dr["Tips"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["Tips"].ToString());
                        SO.RealCommission = dr["RealCommission"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["RealCommission"].ToString());
                        SO.CommissionLimit = dr["CommissionLimit"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["CommissionLimit"].ToString());
                        SO.AgreementEffectDate = dr["AgreementEffectDate"] == System.DBNull.Value ? null : dr["AgreementEffectDate"].ToString();
                        SO.CommissionExpiryDate = dr["CommissionExpiryDate"] == System.DBNull.Value ? null : dr["CommissionExpiryDate"].ToString();
                        SO.CommissionAgreementEffectDate = dr["CommissionAgreementEffectDate"] == System.DBNull.Value ? null : dr["CommissionAgreementEffectDate"].ToString();
                        SO.TranType = dr["TranType"] == System.DBNull.Value ? null : dr["TranType"].ToString();
                        SO.SenderName = dr["SenderName"] == System.DBNull.Value ? null : dr["SenderName"].ToString();
                        SO.isWalletSO = dr["isWalletSO"] == System.DBNull.Value ? false : Boolean.Parse(dr["isWalletSO"].ToString());

                        String m = aes.AesDecryptString(IXRIRIOAccountNo, "");
                        SO.DebitAccountNumber = m.Substring(m.Length - 10);
                        SO.ExecutionDateOfPayment = DateTime.Now.ToString("yyyy-MM-dd");
                        SO.PurposeOfPaymentCode = "000";
                        SO.TransactionUniqueNumber = dr["TranSimID"] == System.DBNull.Value ? "" : dr["TranSimID"].ToString();
                        SO.PaymentDetails = dr["ReasonForTransfer"] == System.DBNull.Value ? null : dr["ReasonForTransfer"].ToString();
                        SO.ReceiverPhone = aes.AesDecryptString(dr["ReceiverPhone"] == System.DBNull.Value ? "" : dr["ReceiverPhone"].ToString(), "<PHONE_AES_KEY>");
                        SO.LastSOExecutionDate = dr["LastSOExecutionDate"] == System.DBNull.Value ? DateTime.MinValue : (String.IsNullOrEmpty(dr["LastSOExecutionDate"].ToString())) ? DateTime.MinValue : DateTime.ParseExact(dr["LastSOExecutionDate"].ToString(), "yyMMddHHmmssfff", null);
                        SO.SOMinAmount_LimitDays = dr["SOMinAmount_LimitDays"] == System.DBNull.Value ? 0 : Int32.Parse(dr["SOMinAmount_LimitDays"].ToString());
                        SO.isStaticCommission= dr["isStaticCommission"] == System.DBNull.Value ? false : Boolean.Parse(dr["isStaticCommission"].ToString());
                        SO.PhiloDiscount = dr["PhiloDiscount"] == System.DBNull.Value ? 0 : Decimal.Parse(dr["PhiloDiscount"].ToString());
                        SO.PhiloCardType =  dr["PhiloCardType"] == System.DBNull.Value ? "" :dr["PhiloCardType"].ToString();
                        SO.TrxDate = dr["TrxDate"] == System.DBNull.Value ? "" : dr["TrxDate"].ToString();
                        SO.isPrepaid = dr["isPrepaid"] == System.DBNull.Value ? false : Boolean.Parse(dr["isPrepaid"].ToString());
                        SO.fee = dr["Fee"] == System.DBNull.Value ? 0 : decimal.Parse(dr["Fee"].ToString());

                        SOsList.Add(SO);
                    }
                }
                con.Close();
                if (isTrace)
                {
                    Log("getMerchantPaymentsHistory", "DBConnection", "Closed", DateTime.Now);
                }
                if (isTrace)
                {
                    try
                    {
                        Log("getMerchantPaymentsHistory", "END", "List : " + serializeToJSON(SOsList), DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        Log("getMerchantPaymentsHistory", "END", "Couldnt parse List: " + ex.Message, DateTime.Now);
                    }
                }
                Log("getMerchantPaymentsHistory", "END", "List size : " + SOsList.Count, DateTime.Now);
                return SOsList;
            }
            catch (Exception e)
            {
                Log("getMerchantPaymentsHistory", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }


        public string serializeToJSON(object obj)
        {
            return JSONserializer.Serialize(obj);
        }

        public T deserializeJSON<T>(string str)
        {
            T x = JSONserializer.Deserialize<T>(str);
            return x;
        }

        public elriDor.Model.SOExec_Config getSOConfig()
        {
            elriDor.Model.SOExec_Config m = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Log("getSOConfig", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                m = new elriDor.Model.SOExec_Config();
                String q = "select top 1 * from SOExec_Config order by id desc";
                cmd.Connection = con;


                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = q;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                       
                        m.id = dr["id"] == System.DBNull.Value ? 0 : Int32.Parse(dr["id"].ToString());
                        m.srv_EOBDMsTimeDelay = dr["srv_EOBDMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EOBDMsTimeDelay"].ToString());
                        m.srv_RTMsTimeDelay = dr["srv_RTMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_RTMsTimeDelay"].ToString());
                        m.srv_ScheduledMsTimeDelay = dr["srv_ScheduledMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_ScheduledMsTimeDelay"].ToString());
                        m.srv_RecMsTimeDelay = dr["srv_RecMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_RecMsTimeDelay"].ToString());
                        m.srv_EOWMsTimeDelay = dr["srv_EOWMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EOWMsTimeDelay"].ToString());
                        m.srv_EOMMsTimeDelay = dr["srv_EOMMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EOMMsTimeDelay"].ToString());
                        m.srv_EODMsTimeDelay = dr["srv_EODMsTimeDelay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_EODMsTimeDelay"].ToString());
                        m.dateCreated = dr["dateCreated"] == System.DBNull.Value ? DateTime.MinValue : dr["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        m.dateTreated = dr["dateTreated"] == System.DBNull.Value ? DateTime.MinValue : dr["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateTreated"].ToString(), "yyyyMMddHHmmss", null);

                        m.srv_minutesToNotifyMaintenance = dr["srv_minutesToNotifyMaintenance"] == System.DBNull.Value ? 0 : Int32.Parse(dr["srv_minutesToNotifyMaintenance"].ToString());
                        m.srv_autoSwitch = dr["srv_autoSwitch"] == System.DBNull.Value ? false : Boolean.Parse(dr["srv_autoSwitch"].ToString());

                        m.EOBDTime = dr["EOBDTime"] == System.DBNull.Value ? "00": dr["EOBDTime"].ToString();
                        m.EOMTime = dr["EOMTime"] == System.DBNull.Value ? "00" : dr["EOMTime"].ToString();
                        m.EOWTime = dr["EOWTime"] == System.DBNull.Value ? "00" : dr["EOWTime"].ToString();
                        m.EODTime = dr["EODTime"] == System.DBNull.Value ? "00" : dr["EODTime"].ToString();
                        m.ScheduledTime = dr["ScheduledTime"] == System.DBNull.Value ? "00" : dr["ScheduledTime"].ToString();
                        m.ExtTrsfTime = dr["ExtTrsfTime"] == System.DBNull.Value ? "00" : dr["ExtTrsfTime"].ToString();
                        m.EOWDay = dr["EOWDay"] == System.DBNull.Value ? "FRIDAY" : dr["EOWDay"].ToString();
                        m.EOMDay = dr["EOMDay"] == System.DBNull.Value ? 0 : Int32.Parse(dr["EOMDay"].ToString());
                        m.ContactPhoneNumber = dr["ContactPhoneNumber"] == System.DBNull.Value ? "" : dr["ContactPhoneNumber"].ToString();

                      
                    }
                }

                con.Close();
                if (isTrace)
                {
                    Log("getSOConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSOConfig", "END", "Returned Configuration : " + serializeToJSON(m), DateTime.Now);
                return m;
            }
            catch (Exception e)
            {
                Log("getSOConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        public elriDor.Model.SysConfig getSysConfig()
        {
            elriDor.Model.SysConfig m = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Log("getSysConfig", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                m = new elriDor.Model.SysConfig();
                String q = "select top 1 * from SysConfig order by id desc";
                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = q;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        m.ID = dr["ID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["id"].ToString());
                        m.mobileNbrsToAlert = dr["mobileNbrsToAlert"] == System.DBNull.Value ? "" : dr["mobileNbrsToAlert"].ToString();
                        m.emailsToAlert = dr["emailsToAlert"] == System.DBNull.Value ? "" : dr["emailsToAlert"].ToString();
                        m.ixriRioOpEmail = dr["ixriRioOpEmail"] == System.DBNull.Value ? "" : dr["ixriRioOpEmail"].ToString();
                        m.ixriRioITEmail = dr["ixriRioITEmail"] == System.DBNull.Value ? "" : dr["ixriRioITEmail"].ToString();
                    }
                }

                con.Close();
                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSysConfig", "END", "Returned Configuration : " + serializeToJSON(m), DateTime.Now);
                return m;
            }
            catch (Exception e)
            {
                Log("getSysConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }

        public  elriDor.Model.SMSConfig getSMSConfig()
        {
            elriDor.Model.SMSConfig m = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;

            try
            {
                Log("getSMSConfig", "START", "No Parameters are available", DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                m = new elriDor.Model.SMSConfig();
                String q = "select top 1 * from SMS_Config order by id desc";
                cmd.Connection = con;

                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }


                cmd.CommandText = q;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        m.ID = dr["ID"] == System.DBNull.Value ? 0 : Int32.Parse(dr["ID"].ToString());
                        m.SMSSender = dr["SMSSender"] == System.DBNull.Value ? "" : dr["SMSSender"].ToString();
                        m.SMSPassword = dr["SMSPassword"] == System.DBNull.Value ? "" : dr["SMSPassword"].ToString();
                        m.SMSUsername = dr["SMSUsername"] == System.DBNull.Value ? "" : dr["SMSUsername"].ToString();
                        m.SMSSenderID = dr["SMSSenderID"] == System.DBNull.Value ? "" : dr["SMSSenderID"].ToString();
                    }
                }

                con.Close();
                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getSMSConfig", "END", "Returned Configuration : " + serializeToJSON(new { m.ID, m.SMSSender, m.SMSUsername, m.SMSSenderID }), DateTime.Now);
                return m;
            }
            catch (Exception e)
            {
                Log("getSMSConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

        }


        bool doContinueProcess(String status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }

    }

}
