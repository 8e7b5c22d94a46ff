/*
 * Keeps the SQL Server tables of a takeaway order integration in shape and reads and writes their
 * rows, and posts GraphQL mutations to a message server. Every database method reads the
 * connection string from Application.Current.Properties["connection_string"], opens its own
 * SqlConnection and catches its own exceptions, so a failure comes back as 0, an empty string or a
 * list holding whatever was read before the error. dbuygunmu is the setup pass: it creates each
 * missing table or widens an existing one, then makes sure the configured entity type has its
 * custom fields. Order data is written top-down: orderekle returns the new in_takeaway_orders.id,
 * orderproductekle and orderdiscountekle take that id, and orderproductsidedishekle takes both it
 * and the product row id. The three web methods send a bearer token and a JSON body of the form
 * {"query": "..."} to the "mesaj_sunucu" address plus "/api/graphql", and do not catch errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Net;
using Newtonsoft.Json;
using Plugins.Properties;

namespace Plugins
{
    /// <summary>
    /// The class holds no fields, so its methods share no state between calls. Each one depends
    /// only on the application-wide properties and on Settings.Default, and each can be called
    /// alone in any order. The only sequence the code builds in is the id chain between the insert
    /// methods.
    /// </summary>
    class db_controls
    {
        // table exists
        bool IsTableExisting(string table)
        {
            // The table name goes into the SQL text itself, because SQL Server does not accept an
            // identifier as a query parameter. Reading one row with "top 1" is enough to prove the
            // table exists and can be read.
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            string sql = "select top 1 * from " + table;
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                // Any exception maps to false, whether the table is missing or the server can't be
                // reached, so dbuygunmu will then try to create the table and that attempt fails
                // silently too.
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        SqlDataReader query = command.ExecuteReader();
                        query.Close();
                        // Returning from inside the try still runs the finally block, so the
                        // connection is closed on this path as well.
                        return true;
                    }
                }
                catch
                {
                    // The finally block closes the connection again after this; calling Close on
                    // an already closed SqlConnection does nothing, so the double close is
                    // harmless.
                    sqlConnection.Close();
                    return false;
                }
                finally
                {
                    sqlConnection.Close();
                }
            }
        }

        // find entity type
        short findEntityType(string entityname)
        {
            // Gives 0 both when no entity type has the name and when the query fails, and
            // dbuygunmu treats 0 as "not found".
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            string sql = "select Id from entitytypes where Name=@name";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        // A null name becomes DBNull, and "Name=NULL" matches no row under SQL
                        // Server's default null comparison, so a null setting yields 0.
                        command.Parameters.AddWithValue("@name", (object)entityname ?? DBNull.Value);
                        short entityid = 0;
                        SqlDataReader query = command.ExecuteReader();
                        // With several matching rows the last one read wins; with none the loop
                        // never runs and entityid stays 0.
                        while (query.Read())
                        {
                            // The Id is parsed from its text form into a short. A value above
                            // 32767 throws OverflowException, and the catch turns that into 0.
                            entityid = Convert.ToInt16(query["Id"].ToString());
                        }
                        query.Close();
                        return entityid;
                    }
                }
                catch
                {
                    sqlConnection.Close();
                    return 0;
                }
                finally
                {
                    sqlConnection.Close();
                }
            }

        }

        // entity field creator
        void entityFieldCreator(int entityid)
        {
            // Each setting names a custom field that musteriac and musteriguncelle fill.
            string customernamefield = Settings.Default.customername_field.ToString();
            string companynamefield = Settings.Default.companyname_field.ToString();
            string streetfield = Settings.Default.street_field.ToString();
            string postalcodefield = Settings.Default.postalcode_field.ToString();
            string cityfield = Settings.Default.city_field.ToString();
            string extrafield = Settings.Default.extra_field.ToString();
            string phonefield = Settings.Default.phone_field.ToString();
            
            // One connection serves all seven inserts. Without a transaction, an error on one
            // insert jumps to the catch and skips the later fields while the earlier inserts stay.
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    // The insert is skipped whenever any row, for any entity type, already has the
                    // name held in the setting, so running this again adds no duplicate. The one
                    // statement serves every field, each with its own @field.
                    string sql = "insert into EntityCustomFields (EntityTypeId,Name,FieldType,Hidden,MaskType) select " + entityid.ToString() + ",@field,0,0,0 WHERE NOT EXISTS (Select Name from EntityCustomFields WHERE Name=@field)";
                    // Each field gets a fresh SqlCommand, so every execution carries exactly one
                    // @field parameter instead of a second one being added to a command that
                    // already has one. The entity type id goes into the SQL as the digits of an
                    // int.
                    SqlCommand command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", customernamefield);
                    // Example: if customername_field holds "Name" and any row named "Name" already
                    // exists, this insert affects no rows and the next field is tried in the same
                    // way.
                    command.ExecuteNonQuery();
                    command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", companynamefield);
                    command.ExecuteNonQuery();
                    command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", streetfield);
                    command.ExecuteNonQuery();
                    command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", postalcodefield);
                    command.ExecuteNonQuery();
                    command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", cityfield);
                    command.ExecuteNonQuery();
                    command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", extrafield);
                    command.ExecuteNonQuery();
                    command = new SqlCommand(sql, sqlConnection);
                    command.Parameters.AddWithValue("@field", phonefield);
                    command.ExecuteNonQuery();
                }
                catch
                {
                    sqlConnection.Close();
                    
                }
                finally
                {
                    sqlConnection.Close();
                }
            }
        }

        // NOT ORDERED OR RECORDED (List)
        public List<int> order_aktarilmamis()
        {
            // The list is built before the query, so the caller gets an empty list, never null,
            // when no rows match or the connection fails.
            List<int> order_ids = new List<int>();
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // Rows inserted by orderekle leave "recorded" unset, so every new order shows up here
            // until something writes a value into that column.
            string sql = "select id from in_takeaway_orders where recorded is null";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();

                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        SqlDataReader query = command.ExecuteReader();
                        while (query.Read())
                        {
                            // GetInt32 matches the int identity column "id" that
                            // order_table_generate creates.
                            order_ids.Add(query.GetInt32(0));
                        }
                        query.Close();
                    }
                    sqlConnection.Close();
                }
                catch (Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    // If the read fails partway through, the ids gathered so far are returned, so
                    // a short list can mean either fewer orders or an error.
                    return order_ids;
                }
            }
            return order_ids;
        }

        // ORDER ID (String)
        public string order_id_bul(string samba_ticket_id)
        {
            // An empty string doubles as the result for "no row", "null argument" and "query
            // failed".
            string order_id = "";
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            string sql = "select order_id from in_takeaway_orders where samba_ticket_id=@samba_ticket_id";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();

                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("@samba_ticket_id", (object)samba_ticket_id ?? DBNull.Value);
                        SqlDataReader query = command.ExecuteReader();
                        // Several rows with the same ticket id leave the order_id of the last row
                        // read.
                        while (query.Read())
                        {
                            // GetString throws on a NULL order_id; the catch then returns the
                            // value taken from an earlier row, or "" if there was none.
                            order_id = query.GetString(0);
                        }
                        query.Close();
                    }
                    sqlConnection.Close();
                }
                catch(Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    return order_id;
                }
            }
            return order_id;
        }

        /// <summary>
        /// Works like order_id_bul but reads the orderKey column. An unknown ticket id, a NULL
        /// orderKey on the first row or a failed query all give "", and with several matching rows
        /// the last one read wins.
        /// </summary>
        public string order_key_bul(string samba_ticket_id)
        {
            string orderKey = "";
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            string sql = "select orderKey from in_takeaway_orders where samba_ticket_id=@samba_ticket_id";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();

                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("@samba_ticket_id", (object)samba_ticket_id ?? DBNull.Value);
                        SqlDataReader query = command.ExecuteReader();
                        while (query.Read())
                        {
                            orderKey = query.GetString(0);
                        }
                        query.Close();
                    }
                    sqlConnection.Close();
                }
                catch (Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    return orderKey;
                }
            }
            return orderKey;
        }

        // NOT DELIVERED (List)
        public List<string> order_gonderilmemis()
        {
            // As in order_aktarilmamis, the list always exists and may hold only part of the rows
            // if the read fails.
            List<string> samba_ticket_ids = new List<string>();
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // Picks orders whose recorded flag is exactly 1 and whose delivered flag is still
            // NULL, and returns their ticket ids rather than their row ids.
            string sql = "select samba_ticket_id from in_takeaway_orders where recorded=1 and delivered is null";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();

                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        SqlDataReader query = command.ExecuteReader();
                        while (query.Read())
                        {
                            // A NULL samba_ticket_id throws here, and the catch then returns the
                            // ids read before that row.
                            samba_ticket_ids.Add(query.GetString(0));
                        }
                        query.Close();
                    }
                    sqlConnection.Close();
                }
                catch (Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    return samba_ticket_ids;
                }
            }
            return samba_ticket_ids;
        }

        // ORDER CONTROL
        public string orderkontrol(string order_id)
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // The query returns the order_id it was given, so the result is either the same text
            // or "", and callers can use it as an existence test for an incoming order.
            string sql = "select order_id from in_takeaway_orders where order_id=@order_id";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    int counter = 0;
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("@order_id", (object)order_id ?? DBNull.Value);
                        SqlDataReader query = command.ExecuteReader();
                        while (query.Read())
                        {
                            counter++;
                            // Returning on the first row makes the result independent of how many
                            // duplicates exist; leaving the using blocks disposes the command and
                            // connection.
                            return query.GetString(0);
                        }
                        // Because the loop returns on its first row, this point is reached only
                        // when no row matched, so counter is 0 here and the method gives "".
                        if (counter == 0) return "";
                        query.Close();
                    }
                    sqlConnection.Close();

                }
                catch(Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    return "";
                }
            }
            return "";
        }

        //  PRODUCT GET
        public string sambaurunbul(int onlineid)
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // The int online id is written into the SQL as digits. The name read back is the one
            // urunekle stored for that online id.
            string sql = "select name from in_takeaway_products where online_id=" + onlineid.ToString();
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    int counter = 0;
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        SqlDataReader query = command.ExecuteReader();
                        while (query.Read())
                        {
                            counter++;
                            // With duplicate online ids from repeated imports, whichever row the
                            // server returns first decides the name.
                            return query.GetString(0);
                        }
                        if (counter == 0) return "";
                        query.Close();
                    }
                    sqlConnection.Close();

                }
                catch (Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    return "";
                }
            }
            return "";
        }

        // PRODUCT NAME TRIM
        public string sambaurunisimduzelt(string online)
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // SQL Server ignores trailing spaces when comparing strings with "=", so a row holding
            // "Pizza  " matches an argument of "Pizza" and RTRIM rewrites it as "Pizza". The
            // update changes every matching MenuItems row.
            string sql = "update MenuItems set Name=RTRIM(Name) where Name= @name";

            SqlParameter name = new SqlParameter();
            name.ParameterName = "@name";
            name.Value = online;

            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        // The SqlParameter is created outside the connection block and added once
                        // to the single command that runs.
                        command.Parameters.Add(name);
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch (Exception ex)
                {
                    sqlConnection.Close();
                    Console.WriteLine(ex.Message);
                    return "";
                }
            }
            // The method returns "" on success as well as on failure, so its result carries no
            // information.
            return "";
        }

        // ORDER TABLE GENERATE
        void order_table_generate()
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // Monetary values become float and the other order fields nvarchar. recorded and
            // delivered are nullable int flags, and samba_ticket_id has no width-limited type
            // other than 50 characters. remark starts as nvarchar(500) and order_table_update
            // widens it later.
            string sql = "CREATE TABLE[dbo].[in_takeaway_orders] ([id][int] IDENTITY(1,1) NOT NULL,[order_id] [nvarchar] (50) NULL,[restaurantId] [nvarchar] (50) NULL,[orderKey] [nvarchar] (50) NULL,";
            sql+= " [publicReference] [nvarchar] (50) NULL,[platform] [nvarchar] (50) NULL,[orderDate] [nvarchar] (50) NULL,[orderType] [nvarchar] (20) NULL,[requestedDeliveryTime] [nvarchar] (50) NULL,[courier] [nvarchar] (50) NULL,[paysWith] [nvarchar] (250) NULL,[remark] [nvarchar] (500) NULL,";
            sql += " [deliveryCosts] [float] NULL,[totalPrice] [float] NULL,[totalDiscount] [float] NULL,[isPaid] [nvarchar] (50) NULL,[paymentMethod] [nvarchar] (50) NULL,[customer_name] [nvarchar] (250) NULL,";
            sql +=" [customer_companyName] [nvarchar] (250) NULL,[customer_phoneNumber] [nvarchar] (50) NULL,[customer_street] [nvarchar] (250) NULL,[customer_streetNumber] [nvarchar] (50) NULL,[customer_postalCode] [nvarchar] (50) NULL,[customer_city] [nvarchar] (250) NULL,[customer_extraAddressInfo] [nvarchar] (500) NULL,[recorded] [int] NULL,[samba_ticket_id] [nvarchar] (50),[delivered] [int] NULL) ON[PRIMARY]";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        // If the table already exists this statement fails, and the catch hides
                        // the error.
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }

        // ORDER TABLE UPDATE
        void order_table_update()
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // dbuygunmu runs this whenever the orders table already exists, so every check applies
            // it again; once the column is nvarchar(max), altering it to the same type leaves it
            // unchanged.
            string sql = "ALTER TABLE [in_takeaway_orders] ALTER COLUMN [remark] nvarchar(max)  NULL";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }

        // ORDER PRODUCT TABLE UPDATE
        void order_table_product_update()
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // The product table's remark starts at nvarchar(350) in order_product_table_generate;
            // this widens it to nvarchar(max) each time dbuygunmu finds the table present.
            string sql = "ALTER TABLE [in_takeaway_order_products] ALTER COLUMN [remark] nvarchar(max)  NULL";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }

        // ORDER PRODUCT TABLE GENERATE
        void order_product_table_generate()
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // order_id here is an int, unlike the nvarchar order_id of in_takeaway_orders, and it
            // receives the id returned by orderekle through orderproductekle. No key or foreign
            // key is declared, and price is held as text of up to 10 characters.
            string sql = " CREATE TABLE[dbo].[in_takeaway_order_products] ([id][int] IDENTITY(1,1) NOT NULL,[order_id] [int] NULL,[name] [nvarchar] (250) NULL,";
            sql+=" [category] [nvarchar] (250) NULL,[count] [int] NULL,[price] [nvarchar] (10) NULL,[remark] [nvarchar] (350) NULL) ON[PRIMARY]";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }

        // ORDER PRODUCT SIDE DISH TABLE GENERATE
        void order_product_sidedish_table_generate()
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // Each side dish row carries both the order id and the product row id returned by
            // orderproductekle. Unlike the product table, price is a float here.
            string sql = "CREATE TABLE[dbo].[in_takeaway_order_product_sidedishes] ([id][int] IDENTITY(1,1) NOT NULL,[order_id] [int] NULL,[order_product_id] [int] NULL,";
            sql +=" [name] [nvarchar] (250) NULL,[count] [int] NULL,[price] [float] NULL) ON[PRIMARY]";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }

        // TABLE GENERATE
        void table_generate(string sql)
        {
            // Executes whatever statement it is given. dbuygunmu uses it for the products and
            // portions tables, and any error, such as the table already existing, is caught.
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }

        // ORDER INSERT
        public int orderekle(string order_id, string restaurantId, string orderKey, string publicReference, string platform, string orderDate, string orderType, string requestedDeliveryTime, string courier, decimal deliveryCosts, decimal totalPrice, decimal totalDiscount, string isPaid, string paymentMethod, string customer_name, string customer_companyName, string customer_phoneNumber, string customer_street, string customer_streetNumber, string customer_postalCode, string customer_city, string customer_extraAddressInfo,string paysWith, string remark)
        {
            // newid stays 0 when the insert fails, so a return value of 0 means no row was
            // written.
            int newid = 0;
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // OUTPUT INSERTED.id returns the new identity value as a one-row, one-column result,
            // which ExecuteScalar picks up. recorded, delivered and samba_ticket_id are not in the
            // column list, so they start as NULL.
            string sql = "INSERT INTO in_takeaway_orders(order_id,restaurantId,orderKey,publicReference,platform,orderDate,orderType,requestedDeliveryTime,courier ,deliveryCosts,totalPrice,totalDiscount,isPaid,paymentMethod,customer_name,customer_companyName,customer_phoneNumber,customer_street,customer_streetNumber,customer_postalCode,customer_city,customer_extraAddressInfo,paysWith,remark) OUTPUT INSERTED.id values(@order_id,@restaurantId,@orderKey,@publicReference,@platform,@orderDate,@orderType,@requestedDeliveryTime,@courier ,@deliveryCosts,@totalPrice,@totalDiscount,@isPaid,@paymentMethod,@customer_name,@customer_companyName,@customer_phoneNumber,@customer_street,@customer_streetNumber,@customer_postalCode,@customer_city,@customer_extraAddressInfo,@paysWith,@remark)";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        // The parameter names are given without "@"; SqlClient still binds them to
                        // the @-prefixed placeholders, and binding is by name, so the order of the
                        // Add calls below does not need to match the column list.
                        command.Parameters.AddWithValue("order_id", order_id);
                        command.Parameters.AddWithValue("restaurantId", restaurantId);
                        command.Parameters.AddWithValue("orderKey", orderKey);
                        command.Parameters.AddWithValue("publicReference", publicReference);
                        command.Parameters.AddWithValue("platform", platform);
                        command.Parameters.AddWithValue("orderDate", orderDate);
                        command.Parameters.AddWithValue("orderType", orderType);
                        command.Parameters.AddWithValue("requestedDeliveryTime", requestedDeliveryTime);
                        command.Parameters.AddWithValue("courier", courier);
                        // The decimal amounts are sent as decimal parameters and stored in the
                        // float columns of the table.
                        command.Parameters.AddWithValue("deliveryCosts", deliveryCosts);
                        command.Parameters.AddWithValue("totalPrice", totalPrice);
                        command.Parameters.AddWithValue("totalDiscount", totalDiscount);
                        command.Parameters.AddWithValue("isPaid", isPaid);
                        command.Parameters.AddWithValue("paysWith", paysWith);
                        command.Parameters.AddWithValue("remark", remark);                        
                        command.Parameters.AddWithValue("paymentMethod", paymentMethod);
                        command.Parameters.AddWithValue("customer_name", customer_name);
                        command.Parameters.AddWithValue("customer_companyName", customer_companyName);
                        command.Parameters.AddWithValue("customer_phoneNumber", customer_phoneNumber);
                        command.Parameters.AddWithValue("customer_street", customer_street);
                        command.Parameters.AddWithValue("customer_streetNumber", customer_streetNumber);
                        command.Parameters.AddWithValue("customer_postalCode", customer_postalCode);
                        command.Parameters.AddWithValue("customer_city", customer_city);
                        command.Parameters.AddWithValue("customer_extraAddressInfo", customer_extraAddressInfo);
                        // id is an int identity column, so the scalar arrives as a boxed int and
                        // the cast to int holds.
                        newid = (int)command.ExecuteScalar();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
            return newid;
        }

        // ORDER PRODUCT INSERT
        public int orderproductekle(int order_id, string name, string category, int count, string price, string remark)
        {
            // The returned id is the order_product_id that orderproductsidedishekle expects; 0
            // means the insert failed.
            int newid = 0;
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            string sql = "INSERT INTO in_takeaway_order_products(order_id,name,category,count,price,remark) OUTPUT INSERTED.id values(@order_id,@name,@category,@count,@price,@remark)";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("order_id", order_id);
                        command.Parameters.AddWithValue("name", name);
                        // Only category is mapped from null to DBNull here; the other string
                        // arguments are passed as given.
                        command.Parameters.AddWithValue("category", (object)category ?? DBNull.Value);
                        command.Parameters.AddWithValue("count", count);
                        command.Parameters.AddWithValue("price", price);
                        command.Parameters.AddWithValue("remark", remark);
                        newid = (int)command.ExecuteScalar();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
            return newid;
        }
        // ORDER DISCOUNT INSERT
        public int orderdiscountekle(int order_id, string name, int count, string price)
        {
            int newid = 0;
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // Discount lines go into the same table as products; category and remark are left out
            // of the insert, so they stay NULL for these rows.
            string sql = "INSERT INTO in_takeaway_order_products(order_id,name,count,price) OUTPUT INSERTED.id values(@order_id,@name,@count,@price)";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("order_id", order_id);
                        command.Parameters.AddWithValue("name", name);
                        command.Parameters.AddWithValue("count", count);
                        command.Parameters.AddWithValue("price", price);
                        newid = (int)command.ExecuteScalar();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
            return newid;
        }

        // ORDER PRODUCT SIDEDISH INSERT
        public int orderproductsidedishekle(int order_id, int order_product_id, string name, int count, decimal price)
        {
            // Returns the new side dish id, or 0 when the insert fails.
            int newid = 0;
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            string sql = "INSERT INTO in_takeaway_order_product_sidedishes(order_id,order_product_id,name,count,price) OUTPUT INSERTED.id values(@order_id,@order_product_id,@name,@count,@price)";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("order_id", order_id);
                        command.Parameters.AddWithValue("order_product_id", order_product_id);
                        command.Parameters.AddWithValue("name", name);
                        command.Parameters.AddWithValue("count", count);
                        // The decimal price is stored in the float price column of the side dish
                        // table.
                        command.Parameters.AddWithValue("price", price);
                        newid = (int)command.ExecuteScalar();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
            return newid;
        }

        // DB CHECK
        public void dbuygunmu()
        {
            // Each table is checked separately, so a database holding only some of the tables gets
            // just the missing ones created.
            if (!IsTableExisting("in_takeaway_orders"))
            {
                order_table_generate();
            }
            else
            {
                order_table_update();
            }
            if (!IsTableExisting("in_takeaway_order_products"))
            {
                order_product_table_generate();
            }
            else
            {
                order_table_product_update();
            }
            // The side dish table has no widening step, so an existing one is left as it is.
            if (!IsTableExisting("in_takeaway_order_product_sidedishes"))
                order_product_sidedish_table_generate();
            // The menu import's product mapping, as urunekle and porsiyonekle write it.
            if (!IsTableExisting("in_takeaway_products"))
                table_generate("CREATE TABLE[dbo].[in_takeaway_products] ([online_id] [int] NULL,[samba_id] [int] NULL,[name] [nvarchar] (250) NULL,[price] [nvarchar] (50) NULL) ON[PRIMARY]");
            // Like the products table, portions keeps online and samba ids as int and price as
            // text; porsiyonekle adds online_item_id to link a portion to its product.
            if (!IsTableExisting("in_takeaway_portions"))
                table_generate("CREATE TABLE[dbo].[in_takeaway_portions] ([online_id] [int] NULL,[samba_id] [int] NULL,[online_item_id] [int] NULL,[name] [nvarchar] (250) NULL,[price] [nvarchar] (50) NULL) ON[PRIMARY]");

            // uygun varlığı bul
            short entityid = findEntityType(Settings.Default.varlik.ToString());
            // entity field creator, only for an entity type that was found
            if (entityid != 0)
                entityFieldCreator(entityid);
        }

        // LOG TO FILE
        public void logging(string log)
        {
            // The relative path resolves against the process's current working directory, and
            // "true" appends instead of overwriting.
            StreamWriter outfile = new StreamWriter("log.txt", true);
            // In the format string "/" is replaced by the current culture's date separator, so the
            // day/month/year part can appear with dots or dashes on some machines; the time part
            // uses 24-hour clock.
            outfile.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + log);
            outfile.Close();
        }


        // POST REFRESH
        public void postrefresh(string token)
        {
            // Sends a fixed mutation with no arguments. UploadString with no method given sends a
            // POST, and a network or HTTP error propagates to the caller because nothing here
            // catches it.
            WebClient wc = new WebClient();
            var payload = new Dictionary<string, string>
                                {
                                    { "query", "mutation {postResetProductCacheMessage{id}}" },
                                };
            // The token is sent as-is after "Bearer ", so the caller must pass it without that
            // prefix.
            wc.Headers.Add("Authorization", "Bearer " + token);
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(payload));
        }

        // POST TICKET REFRESH
        public void postticketrefresh(string token, string ticketuid)
        {
            // id bul
            int id = 0;
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // The ticket's numeric Id is looked up by its TicketUid before the message is built.
            string sql = "select Id from tickets where TicketUid=@ticketuid";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("@ticketuid", (object)ticketuid ?? DBNull.Value);
                        SqlDataReader query = command.ExecuteReader();
                        while (query.Read())
                        {
                            // If no ticket matches or the lookup fails, id stays 0, and the
                            // mutation below is still sent with id:0.
                            id = Convert.ToInt32(query["Id"].ToString());
                        }
                        query.Close();
                    }
                }
                catch
                {
                    sqlConnection.Close();
                }
                finally
                {
                    // The connection is closed before the web call, so it is not held open while
                    // waiting on the message server.
                    sqlConnection.Close();
                }
            }

            WebClient wc = new WebClient();
            var payload = new Dictionary<string, string>
                                {
                                    { "query", "mutation {postTicketRefreshMessage(id:" + id + ") {id}}" },
                                };
            wc.Headers.Add("Authorization", "Bearer " + token);
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(payload));
        }

         // CLOSE TERMINAL TICKET
        public void closeTerminalTicket(string token, string terminal_id)
        {
            WebClient wc = new WebClient();
            // Unlike the other two web methods, this one sets UTF-8 encoding for the request body.
            wc.Encoding = Encoding.UTF8;
            var payload = new Dictionary<string, string>
                                {
                                    { "query", "mutation m {closeTerminalTicket(terminalId:\"" + terminal_id + "\")}" },
                                };
            wc.Headers.Add("Authorization", "Bearer " + token);
            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            wc.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(payload));
        }


        // PRODUCT INSERT
        public void urunekle(int online_id,int samba_id, string name, string price)
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // No check prevents duplicate online ids, so repeated imports without dbbosalt leave
            // several rows per product, and sambaurunbul then picks one of them.
            string sql = "insert into in_takeaway_products (online_id,samba_id,name,price) values (@online_id,@samba_id,@name,@price)";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("online_id", online_id);
                        command.Parameters.AddWithValue("samba_id", samba_id);
                        command.Parameters.AddWithValue("name", name);
                        command.Parameters.AddWithValue("price", price);
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }
        // PORTION INSERT
        public void porsiyonekle(int online_id, int samba_id,int online_item_id, string name, string price)
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // The three ints go into the SQL as digits, while name and price are parameters with
            // null mapped to DBNull.
            string sql = "insert into in_takeaway_portions (online_id,samba_id,online_item_id,name,price) values (" + online_id.ToString() + "," + samba_id.ToString() + "," + online_item_id.ToString() + ",@name,@price)";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {
                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.Parameters.AddWithValue("@name", (object)name ?? DBNull.Value);
                        command.Parameters.AddWithValue("@price", (object)price ?? DBNull.Value);
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();

                }
                catch
                {
                    sqlConnection.Close();
                }
            }
        }
        // DB CLEANER
        public void dbbosalt()
        {
            string connectionstring = Application.Current.Properties["connection_string"].ToString();
            // Clears both mapping tables but keeps their structure, so urunekle and porsiyonekle
            // can fill them again without the tables being recreated.
            string sql = "delete from in_takeaway_products";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();

                    }
                    sqlConnection.Close();

                }
                catch
                {
                    sqlConnection.Close();
                }
            }
            // The portions delete runs on its own connection, so it still happens if deleting the
            // products failed.
            sql = "delete from in_takeaway_portions";
            using (SqlConnection sqlConnection = new SqlConnection(connectionstring))
            {

                try
                {
                    sqlConnection.Open();
                    using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    sqlConnection.Close();
                }
                catch
                {
                    sqlConnection.Close();

                }
            }
        }
    }
}
