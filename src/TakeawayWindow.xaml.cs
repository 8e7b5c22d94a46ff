/*
 * Polls the takeaway platform's order API, stores new orders in the in_takeaway_orders tables of
 * the point-of-sale database, and replays stored orders into SambaPOS as terminal tickets over the
 * message server's GraphQL endpoint. The constructor puts the SQL connection string into
 * Application.Current.Properties. tasiyici_Initialized then calls sonkontrol, which loads
 * settings, logs in, registers the pickup and delivery terminals and starts a 500 ms timer. About
 * every ten seconds timer_Tick fetches orders, stores them, builds and closes tickets, posts
 * status updates back to the platform and reports delivery states. The token and terminal ids are
 * shared fields that refreshtoken replaces before each order.
 */
namespace Plugins
{
	using Common;
	using Microsoft.ApplicationInsights;
	using Microsoft.ApplicationInsights.DataContracts;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.Data;
	using System.Data.SqlClient;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Reflection;
	using System.Threading.Tasks;
	using System.Web.Script.Serialization;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Xml;

	[Export("PluginForSambaIn", typeof(IPlugin))]
	[PluginMetadata("Takeaway", "1.0.31", "SambaPOS", "Takeaway")]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public partial class Takeaway : UserControl, IPlugin
	{
		private string dllversion = "1030";
		/// <summary>
		/// Ticks since the last poll cycle. timer_Tick runs a full cycle once this passes 20 and
		/// then resets it to 0. At 500 ms per tick the first cycle starts after ten seconds,
		/// because this starts at 1, and each later one after about 10.5 seconds.
		/// </summary>
		private int count = 1;
		/// <summary>
		/// Index into the six spinner characters shown in topprogress. It steps once per tick and
		/// wraps from 5 back to 0.
		/// </summary>
		private int waitcount = 0;
		/// <summary>
		/// Ticks since the last scheduled token refresh in timer_Tick. The refresh fires when this
		/// passes 40000, which at 500 ms a tick is about 20000 seconds, roughly five and a half
		/// hours.
		/// </summary>
		private int refreshcount = 1;
		/// <summary>
		/// Minutes added to an ASAP order's date to give the delivery time sent back to the
		/// platform. timer_Tick sets it from samba_delivery_time on every tick, and uses 30 when
		/// that box is empty.
		/// </summary>
		private int delivery_time;
		/// <summary>
		/// The poll timer. timer_calistir stops any previous one before replacing it, and
		/// timer_Tick disables and re-enables it around each cycle.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer timer = null;
		/// <summary>
		/// Bearer token from the message server's /Token endpoint, sent with every GraphQL request.
		/// refreshtoken and sonkontrol replace it, and a login that throws leaves the previous
		/// value in place.
		/// </summary>
		private string access_token;
		/// <summary>
		/// Selects how a customer's entity name is formed. "Name" uses the name and "Phone" the
		/// phone without plus signs. Any other value, including "Name + Phone", gives the name, a
		/// hyphen and the phone.
		/// </summary>
		private string customer_name_mapping = "";
		private string default_portion = "Normal";
		/// <summary>
		/// Set to 1 by a successful SambaPOS login and to 0 when the login throws. sonkontrol
		/// starts the timer only when this and takeaway_app are both 1, since their sum must exceed
		/// 1.
		/// </summary>
		private int samba_baglanti = 0;
		private int takeaway_app = 0;
		private int eslesme = 0;
		/// <summary>
		/// terminal_id holds the terminal used for the order being processed. It is copied from
		/// terminal_id_pickup or terminal_id_delivery, which hold the ids registerTerminal returned
		/// for the pickup and delivery ticket types and departments.
		/// </summary>
		private string misc = "Misc", terminal_id, terminal_id_pickup, terminal_id_delivery;
		/// <summary>
		/// Custom data field names for customer entities, read from settings in the constructor.
		/// musteriac writes all seven, and musteriguncelle writes all but phone_f.
		/// </summary>
		private string companyname_f = "";
		private string customername_f = "";
		private string street_f = "";
		private string postalcode_f = "";
		private string city_f = "";
		private string extra_f = "";
		private string phone_f = "";
		/// <summary>
		/// Tag name, plus the two tag values written to each ticket to mark it pickup or delivery.
		/// </summary>
		private string ordertag_method = "";
		private string ordertag_pickup = "";
		private string ordertag_delivery = "";

		/// <summary>
		/// Root shape of the JSON body returned by the orders endpoint. JsonConvert fills the
		/// orders list from it.
		/// </summary>
		public class order_class
		{
			public List<orders> orders;
		}

		/// <summary>
		/// One element of the JSON array stored in the TicketStates column of SambaPOS tickets.
		/// timer_Tick compares SN with the configured state name, and S with the in-delivery and
		/// delivered values.
		/// </summary>
		public class ticket_state
		{
			public string D;
			public string S;
			public string SN;
			public string SV;
		}

		/// <summary>
		/// One order, filled either from the platform JSON or from a stored in_takeaway_orders row.
		/// isPaid is compared as the text "true". Prices in the product and discount lists are
		/// strings whose commas are turned into dots before use.
		/// </summary>
		public class orders
		{
			public string id;
			public string restaurantId;
			public string orderKey;
			public string publicReference;
			public string platform;
			public string orderDate;
			public string orderType;
			public string requestedDeliveryTime;
			public string requestedPickupTime;
			public string courier;
			public decimal deliveryCosts;
			public decimal totalPrice;
			public decimal totalDiscount;
			public string isPaid;
			public string paymentMethod;
			public string paysWith;
			public string remark;
			public orders_customer customer;
			public List<orders_products> products;
			public List<orders_discounts> discounts;
		}

		public class orders_customer
		{
			public string name;
			public string companyName;
			public string phoneNumber;
			public string street;
			public string streetNumber;
			public string postalCode;
			public string city;
			public string extraAddressInfo;
		}

		/// <summary>
		/// One ordered product. When it is rebuilt from the database, id is the row id of
		/// in_takeaway_order_products, which the side dish query matches against order_product_id.
		/// </summary>
		public class orders_products
		{
			public long id;
			public string name;
			public string category;
			public int count;
			/// <summary>
			/// Kept as text. Callers replace commas with dots before GraphQLNumber parses it.
			/// </summary>
			public string price;
			public string remark;
			public List<orders_products_side_dishes> sideDishes;
		}

		/// <summary>
		/// A discount line. The second phase looks for discounts among in_takeaway_order_products
		/// rows priced below zero.
		/// </summary>
		public class orders_discounts
		{
			public string name;
			public int count;
			public string price;
		}

		/// <summary>
		/// Side dish of a product. When the ticket is built, side dishes are grouped by name in SQL
		/// and their counts and prices are summed.
		/// </summary>
		public class orders_products_side_dishes
		{
			public string name;
			public int count;
			public decimal price;
		}

		/// <summary>
		/// Reads the connection string, sets up exception telemetry, fills the grid and copies
		/// settings into fields. The first step must succeed, because every later SQL access reads
		/// Application.Current.Properties["connection_string"]. Any exception shows a message box
		/// and skips the remaining steps, leaving the fields at their initial values.
		/// </summary>
		public Takeaway()
		{
			try
			{
				#region Database Connection
				// The settings file is XML. The first child of its ConnectionString element holds
				// the SQL Server connection string of the point-of-sale database.
				var xmlDoc = new XmlDocument();
				xmlDoc.Load(@"C:\ProgramData\SambaPOS\SambaPOS5\SambaSettings.txt");
				var connectionStringNode = xmlDoc.DocumentElement.SelectSingleNode("ConnectionString").ChildNodes[0];
				string sambadb_connection_string = connectionStringNode.InnerText;
				Application.Current.Properties["connection_string"] = sambadb_connection_string;
				#endregion

				InitializeComponent();
				toplabel.Text = "Takeaway Integration for SambaPOS " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
				// Exceptions from any thread, from unobserved tasks and from the dispatcher are
				// forwarded to Telemetry. The handlers only record them and do not mark them
				// handled.
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
				TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
				Application.Current.DispatcherUnhandledException += DispatcherUnhandledException;
				Telemetry.TrackEvent("Application started");

				#region check_and_create_samba_database_settings
				// dbuygunmu runs only if both platform login boxes already hold text at this
				// point. sonkontrol checks the same condition again after it has copied the saved
				// settings into them.
				if (takeaway_username.Text != "" && takeaway_password.Text != "")
				{
					db_controls db_controls = new db_controls();
					db_controls.dbuygunmu();
				}
				#endregion

				#region Grid ilk açilis verileri
				sambadb_connection_string = Application.Current.Properties["connection_string"].ToString();
				SqlConnection sambadb_sqlConnection = new SqlConnection(sambadb_connection_string);
				// Shows at most 100 orders, newest first, and only those dated after the start of
				// the latest work period. The grid refresh inside timer_Tick drops that work
				// period filter.
				string sambadb_cmdText = "select top 100 * from in_takeaway_orders where CONVERT(DATETIME, orderDate) > (select top 1 startdate from WorkPeriods order by id desc) order by id desc";
				SqlCommand sambadb_sqlCommand = new SqlCommand(sambadb_cmdText, sambadb_sqlConnection);
				SqlDataAdapter sambadb_sda = new SqlDataAdapter(sambadb_sqlCommand);
				DataTable sambadb_dt = new DataTable("in_takeaway_orders");
				sambadb_sda.Fill(sambadb_dt);
				order_grid.ItemsSource = sambadb_dt.DefaultView;
				#endregion

				#region Settings of the Takeaway Plugin
				// These fields are read from settings only here. sonkontrol refills the text boxes
				// but not these fields, so the timer uses a saved change only after the next
				// construction.
				customer_name_mapping = Plugins.Properties.Settings.Default.name_mapping.ToString();
				default_portion = Plugins.Properties.Settings.Default.default_portion.ToString();
				// An empty portion name falls back to "Normal". The single-portion addProduct
				// calls and every addOrderToTerminalTicket mutation use it as the portion.
				if (default_portion == "")
					default_portion = "Normal";
				customername_f = Plugins.Properties.Settings.Default.customername_field.ToString();
				companyname_f = Plugins.Properties.Settings.Default.companyname_field.ToString();
				street_f = Plugins.Properties.Settings.Default.street_field.ToString();
				postalcode_f = Plugins.Properties.Settings.Default.postalcode_field.ToString();
				city_f = Plugins.Properties.Settings.Default.city_field.ToString();
				extra_f = Plugins.Properties.Settings.Default.extra_field.ToString();
				phone_f = Plugins.Properties.Settings.Default.phone_field.ToString();

				ordertag_method = Plugins.Properties.Settings.Default.order_method_tag_name.ToString();
				ordertag_delivery = Plugins.Properties.Settings.Default.order_tag_delivery.ToString();
				ordertag_pickup = Plugins.Properties.Settings.Default.order_tag_pickup.ToString();

				#endregion
			}
			catch (Exception ex)
			{
				MessageBox.Show("Takeaway Plugin Error: " + ex.Message);
			}
		}

		/// <summary>
		/// Only records the exception. When ExceptionObject is not an Exception, the cast gives
		/// null and null is passed on.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			var exception = e.ExceptionObject as Exception;
			Telemetry.TrackException(exception);
		}

		private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			Telemetry.TrackException(e.Exception);
		}

		private static void DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			Telemetry.TrackException(e.Exception);
		}

		/// <summary>
		/// Starts polling. sonkontrol calls it after a successful login when the platform settings
		/// are complete, and again each time settings are saved.
		/// </summary>
		void timer_calistir()
		{
			// A timer from an earlier check is stopped, so only one poll timer runs.
			if (timer != null)
				timer.Stop();
			// The DispatcherTimer raises Tick on the UI thread. Every SQL and HTTP call in
			// timer_Tick therefore runs there, and the window waits while each call completes.
			timer = new System.Windows.Threading.DispatcherTimer();
			timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
			timer.Tick += new EventHandler(timer_Tick);
			timer.Start();
			timer.IsEnabled = true;
		}

		/// <summary>
		/// Checks whether the message server is reachable. A GET to its /login path counts as up if
		/// any response arrives. Any exception, including a WebException for an error status,
		/// counts as down.
		/// </summary>
		public bool checkmessageserver()
		{
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(Application.Current.Properties["mesaj_sunucu"].ToString() + "/login");
				httpWebRequest.ContentType = "application/x-www-form-urlencoded";
				httpWebRequest.Method = "GET";
				using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
					return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Runs on every tick. Most ticks only advance the spinner and counters. When count passes
		/// 20 it runs one poll cycle in two phases: first it copies new platform orders into SQL,
		/// then it turns unrecorded SQL rows into SambaPOS tickets and reports delivery states.
		/// Each phase has its own catch, so the second phase still runs after a failure in the
		/// first.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e)
		{
			db_controls db_controls = new db_controls();
			// Convert.ToInt32 reads the box text: "45" gives 45 minutes, and an empty box gives
			// 30.
			if (samba_delivery_time.Text != "")
			{
				delivery_time = Convert.ToInt32(samba_delivery_time.Text);
			}
			else
				{
				delivery_time = 30;
			}
			// Spinner frames, one per tick, so a full turn takes three seconds.
			string[] characters = { "◜", "◠", "◝", "◞", "◡", "◟" };
			topprogress.Text = characters[waitcount];
			waitcount++;
			if (waitcount > 5) waitcount = 0;

			count++;
			refreshcount++;
			// refreshtoken also runs before each order in the second phase, so the token is
			// renewed often while orders arrive.
			if (refreshcount > 40000)
			{
				refreshtoken();
				refreshcount = 0;
			}
			#region Automatic take  database from service
			if (count > 20)
			{
				#region refresh_samba_grid
				// Reloads the grid before fetching, without the work period filter used in the
				// constructor.
				string sambadb_connection_string = Application.Current.Properties["connection_string"].ToString();
				SqlConnection sambadb_sqlConnection = new SqlConnection(sambadb_connection_string);
				string sambadb_cmdText = "select top 100 * from in_takeaway_orders order by id desc";
				SqlCommand sambadb_sqlCommand = new SqlCommand(sambadb_cmdText, sambadb_sqlConnection);
				SqlDataAdapter sambadb_sda = new SqlDataAdapter(sambadb_sqlCommand);
				DataTable sambadb_dt = new DataTable("in_takeaway_orders");
				sambadb_sda.Fill(sambadb_dt);
				order_grid.ItemsSource = sambadb_dt.DefaultView;
				#endregion
				count = 0;
				Telemetry.Flush();
				// Disables the timer so no further Tick is raised while this cycle runs. The
				// finally at the end turns it back on even when a step throws.
				timer.IsEnabled = false;
				try
				{
					#region  FETCH NEW ORDERS

					string username = takeaway_username.Text;
					string password = takeaway_password.Text;

					// HTTP Basic credentials are the user and password joined by a colon, encoded
					// as ISO-8859-1 and then as Base64. For example, "a:b" becomes "YTpi".
					var combinedCredentials = Convert.ToBase64String(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

					// GET of the restaurant's current orders, sent with both the Basic
					// authorization header and the Apikey header.
					string api_url = "https://posapi.takeaway.com/1.0/orders/" + takeaway_restid.Text;
					HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(api_url);
					httpWebRequest.Headers.Add("Authorization", "Basic " + combinedCredentials);
					httpWebRequest.Headers.Add("Apikey", takeaway_apikey.Text);
					httpWebRequest.Method = "GET";

					// GetResponse throws a WebException for an error status. The catch below logs
					// it, and the SambaPOS phase still runs.
					var response = (HttpWebResponse)httpWebRequest.GetResponse();
					var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
					if (debugmode.Text == "Logging")
						db_controls.logging(result);

					var json = JsonConvert.DeserializeObject<order_class>(result);

					// When there are no orders, the message server is not probed and nothing is
					// stored this cycle.
					int ticketsayisi = json.orders.Count;
					int mesajserveraktif = 0;

					if (ticketsayisi > 0)
					{
						if (checkmessageserver())
							mesajserveraktif = 1;
					}

					// Orders are stored only while the message server answers, so no rows are
					// written while SambaPOS cannot take them. The next cycle fetches again.
					if (mesajserveraktif == 1)
					{
						#region orders_table_db_additions
						foreach (var item in json.orders)
						{
							#region add_orders_to_sql_db
							// An empty result from orderkontrol is taken to mean the order id is
							// not stored yet. An order the API returns on several polls is
							// therefore inserted once.
							if (db_controls.orderkontrol(item.id) == "")
							{
								string paysWith = item.paysWith;
								if (String.IsNullOrEmpty(paysWith))
									paysWith = "";

								int orderkayit = 0;

								// When requestedDeliveryTime is empty, the pickup time is stored
								// in its place. The requestedDeliveryTime column therefore holds
								// whichever time the platform sent.
								string deliverytime = item.requestedDeliveryTime;

								if (string.IsNullOrEmpty(deliverytime))
									deliverytime = item.requestedPickupTime;

								string courier = item.courier;

								if (string.IsNullOrEmpty(courier))
									courier = "";

								decimal deliverycost = item.deliveryCosts;

								// Remarks are flattened to one line and stripped of =, comma and
								// backslash, and double quotes become single quotes. This is
								// needed because the text later ends up inside "Default=...=0"
								// order tag lists and quoted GraphQL strings. For example, 'No
								// "onion", please' becomes "No 'onion' please".
								string remarktemp = item.remark;

								if (string.IsNullOrEmpty(remarktemp))
									remarktemp = "";

								// Remove white space
								remarktemp = remarktemp.Replace("\n", String.Empty);
								remarktemp = remarktemp.Replace("\r", String.Empty);
								remarktemp = remarktemp.Replace("\t", String.Empty);

								// Clean special characters
								remarktemp = remarktemp.Replace("=", String.Empty);
								remarktemp = remarktemp.Replace(",", String.Empty);
								remarktemp = remarktemp.Replace("\\", String.Empty);
								remarktemp = remarktemp.Replace("\"", "'");

								// Only city gets an empty-text default here. Other missing
								// customer strings reach orderekle as null and are stored as
								// DBNull.
								string city = item.customer.city;

								if (string.IsNullOrEmpty(city))
									city = "";

								// Returns the new row's id, or 0 when the insert failed. A result
								// of 0 skips the product, side dish and discount inserts below.
								orderkayit = orderekle(item.id, item.restaurantId, item.orderKey, item.publicReference, item.platform, item.orderDate, item.orderType, deliverytime, courier, deliverycost, item.totalPrice,
									item.totalDiscount, item.isPaid, item.paymentMethod, item.customer.name, item.customer.companyName, item.customer.phoneNumber,
									item.customer.street, item.customer.streetNumber, item.customer.postalCode, city, item.customer.extraAddressInfo, paysWith, remarktemp);

								if (orderkayit > 0)
								{
									foreach (var item2 in item.products)
									{
										int product_id = 0;

										string productremark = item2.remark;

										if (string.IsNullOrEmpty(productremark))
											productremark = "";

										// Remove white space
										productremark = productremark.Replace("\n", String.Empty);
										productremark = productremark.Replace("\r", String.Empty);
										productremark = productremark.Replace("\t", String.Empty);

										// Clean special characters
										productremark = productremark.Replace("=", String.Empty);
										productremark = productremark.Replace(",", String.Empty);
										productremark = productremark.Replace("\\", String.Empty);
										productremark = productremark.Replace("\"", "'");

										// product_id is the id orderproductekle returns for the
										// stored product, and it links each side dish row to that
										// product.
										product_id = db_controls.orderproductekle(orderkayit, item2.name, item2.category, item2.count, item2.price, productremark);

										foreach (var item3 in item2.sideDishes)
										{
											db_controls.orderproductsidedishekle(orderkayit, product_id, item3.name, item3.count, item3.price);
										}
									}

									// Discounts are written through their own call here, apart
									// from the products.
									foreach (var item2 in item.discounts)
									{
										db_controls.orderdiscountekle(orderkayit, item2.name, item2.count, item2.price);
									}
								}
							}

							#endregion
						}
						#endregion
					}

					#endregion
				}
				catch (Exception orderex)
				{
					// Any failure in the fetch and store phase ends that phase for this cycle,
					// including a JSON body without an orders list, which fails at the Count
					// above. The failure is logged only in Logging mode.
					if (debugmode.Text == "Logging") db_controls.logging("Main Timer Error: " + orderex.Message);
				}

				try
				{
					#region orders_send_to_samba_pos

					// Inside this phase, only the steps with their own try blocks are caught per
					// order. Anything else thrown while handling one row reaches the catch below
					// and ends the phase for this cycle.
					try
					{
						#region Non_sended_orders_to_samba

						#region order_create
						
						// Ids of stored rows that have not yet been turned into a ticket.
						List<int> samba_order_not_recorded = db_controls.order_aktarilmamis();

						foreach (int kayit_id in samba_order_not_recorded)
						{
							// Logs in again and re-registers both terminals at the start of each
							// order.
							refreshtoken();
							String sonuc = "";
							#region fetch order info from db
							orders siparisler = new orders();
							orders_customer siparisler_musteri = new orders_customer();
							List<orders_products> siparisler_urunler = new List<orders_products>();
							List<orders_discounts> siparisler_indirimler = new List<orders_discounts>();
							string order_connection_string = Application.Current.Properties["connection_string"].ToString();
							// kayit_id is an int, so concatenating it into the SQL text yields a
							// plain number.
							string sql_cmdText = "select * from in_takeaway_orders where id=" + kayit_id;
							SqlConnection sql_sqlConnection = new SqlConnection(order_connection_string);

							#region fetch parent data
							try
							{
								sql_sqlConnection.Open();
								using (SqlCommand sql_sqlCommand = new SqlCommand(sql_cmdText, sql_sqlConnection))
								{
									SqlDataReader sql_reader = sql_sqlCommand.ExecuteReader();
									while (sql_reader.Read())
									{
										// Only requestedDeliveryTime is read back. For orders
										// without one it already holds the pickup time copied in
										// during insertion.
										siparisler.id = sql_reader["order_id"].ToString();
										siparisler.restaurantId = sql_reader["restaurantId"].ToString();
										siparisler.orderKey = sql_reader["orderKey"].ToString();
										siparisler.publicReference = sql_reader["publicReference"].ToString();
										siparisler.platform = sql_reader["platform"].ToString();
										siparisler.orderDate = sql_reader["orderDate"].ToString();
										siparisler.orderType = sql_reader["orderType"].ToString();
										siparisler.requestedDeliveryTime = sql_reader["requestedDeliveryTime"].ToString();
										siparisler.courier = sql_reader["courier"].ToString();
										siparisler.deliveryCosts = Convert.ToDecimal(sql_reader["deliveryCosts"]);
										siparisler.totalPrice = Convert.ToDecimal(sql_reader["totalPrice"]);
										siparisler.totalDiscount = Convert.ToDecimal(sql_reader["totalDiscount"]);
										siparisler.isPaid = sql_reader["isPaid"].ToString();
										siparisler.paysWith = sql_reader["paysWith"].ToString();
										string remarktemp = sql_reader["remark"].ToString();

										// Remove white space
										remarktemp = remarktemp.Replace("\n", String.Empty);
										remarktemp = remarktemp.Replace("\r", String.Empty);
										remarktemp = remarktemp.Replace("\t", String.Empty);

										// Clean special characters
										remarktemp = remarktemp.Replace("=", String.Empty);
										remarktemp = remarktemp.Replace(",", String.Empty);
										remarktemp = remarktemp.Replace("\\", String.Empty);
										remarktemp = remarktemp.Replace("\"", "'");

										siparisler.remark = remarktemp;

										siparisler.paymentMethod = sql_reader["paymentMethod"].ToString();

										siparisler_musteri.name = sql_reader["customer_name"].ToString();
										siparisler_musteri.companyName = sql_reader["customer_companyName"].ToString();
										siparisler_musteri.phoneNumber = sql_reader["customer_phoneNumber"].ToString();
										siparisler_musteri.street = sql_reader["customer_street"].ToString();
										siparisler_musteri.streetNumber = sql_reader["customer_streetNumber"].ToString();
										siparisler_musteri.postalCode = sql_reader["customer_postalCode"].ToString();
										siparisler_musteri.city = sql_reader["customer_city"].ToString();
										siparisler_musteri.extraAddressInfo = sql_reader["customer_extraAddressInfo"].ToString();
									}
									sql_reader.Close();
								}
								sql_sqlConnection.Close();
							}
							catch (Exception line_error)
							{
								// A failed read leaves the order object partly or wholly empty,
								// and processing goes on with those values.
								sql_sqlConnection.Close();
								Console.WriteLine(line_error.Message);
							}
							#endregion

							#region fetch child data
							try
							{
								// Rows priced above zero go to the ticket as products. Rows priced
								// below zero are read as discounts by the next query. Rows priced
								// exactly zero are left out of both. For example, "4.50" is a
								// product, "-1.00" is a discount and "0" is neither.
								sql_cmdText = "select * from in_takeaway_order_products where cast(price as float)>0 and order_id=" + kayit_id;
								sql_sqlConnection.Open();
								using (SqlCommand sql_sqlCommand = new SqlCommand(sql_cmdText, sql_sqlConnection))
								{
									SqlDataReader reader = sql_sqlCommand.ExecuteReader();
									while (reader.Read())
									{
										orders_products siparis_urun = new orders_products();
										siparis_urun.id = Convert.ToInt64(reader["id"]);
										siparis_urun.name = reader["name"].ToString();
										siparis_urun.category = reader["category"].ToString();
										siparis_urun.count = Convert.ToInt32(reader["count"]);
										siparis_urun.price = reader["price"].ToString();
										string remarktemp = reader["remark"].ToString();

										// Remove white space
										remarktemp = remarktemp.Replace("\n", String.Empty);
										remarktemp = remarktemp.Replace("\r", String.Empty);
										remarktemp = remarktemp.Replace("\t", String.Empty);

										// Clean special characters
										remarktemp = remarktemp.Replace("=", String.Empty);
										remarktemp = remarktemp.Replace(",", String.Empty);
										remarktemp = remarktemp.Replace("\\", String.Empty);
										remarktemp = remarktemp.Replace("\"", "'");

										siparis_urun.remark = remarktemp;

										siparisler_urunler.Add(siparis_urun);
									}
									reader.Close();
								}
								sql_sqlConnection.Close();
							}
							catch (Exception child_error)
							{
								sql_sqlConnection.Close();
								Console.WriteLine(child_error.Message);
							}
							#endregion

							#region discounts
							try
							{
								sql_cmdText = "select * from in_takeaway_order_products where cast(price as float)<0 and order_id=" + kayit_id;
								sql_sqlConnection.Open();
								using (SqlCommand sql_sqlCommand = new SqlCommand(sql_cmdText, sql_sqlConnection))
								{
									SqlDataReader reader = sql_sqlCommand.ExecuteReader();
									while (reader.Read())
									{
										orders_discounts siparis_indirim = new orders_discounts();
										siparis_indirim.name = reader["name"].ToString();
										siparis_indirim.count = Convert.ToInt32(reader["count"]);
										siparis_indirim.price = reader["price"].ToString();
										siparisler_indirimler.Add(siparis_indirim);
									}
									reader.Close();
								}
								sql_sqlConnection.Close();
							}
							catch (Exception child_error)
							{
								sql_sqlConnection.Close();
								Console.WriteLine(child_error.Message);
							}
							#endregion
							#endregion

							#region Get Terminal Ticket

							// "pickup" orders use the pickup terminal. Every other order type uses
							// the delivery terminal, which was registered with its own ticket type
							// and department.
							terminal_id = "";

							if (siparisler.orderType == "pickup")
							{
								terminal_id = terminal_id_pickup;
							}
							else
							{
								terminal_id = terminal_id_delivery;
							}
							#endregion

							refreshtoken();
							#region create_terminal_ticket
							// Opens a new ticket on the chosen terminal. Later mutations for this
							// order name the terminal rather than the ticket, so they act on this
							// open ticket. A failure here is outside the inner try, so it ends the
							// phase before the row is marked recorded.
							WebClient client_create = new WebClient();
							client_create.Encoding = System.Text.Encoding.UTF8;
							var values_create = new Dictionary<string, string>
							{
								{ "query", "mutation {createTerminalTicket(terminalId:\"" + terminal_id + "\"){id,uid}}"},
							};
							if (debugmode.Text == "Logging")
								db_controls.logging("mutation {createTerminalTicket(terminalId:\"" + terminal_id + "\"){id}}");
							client_create.Headers.Add("Authorization", "Bearer " + access_token);
							client_create.Headers[HttpRequestHeader.ContentType] = "application/json";
							var sonuc_create = client_create.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values_create));
							JObject json_create = JObject.Parse(sonuc_create);

							dynamic data_create = json_create["data"]["createTerminalTicket"];
							// The uid identifies the ticket in the Tickets table. It is stored in
							// samba_ticket_id and later used to read the ticket's states.
							string ticket_uid = data_create.GetValue("uid");

							// Plays takeaway.wav from the working directory. Play returns without
							// waiting for the sound to finish.
							var player = new System.Media.SoundPlayer("takeaway.wav");
							player.Play();

							Telemetry.TrackEvent("New Order");
							#endregion

							// A step that fails once the ticket exists is logged, and the order is still
							// recorded and its ticket closed, so the next poll does not create it again.
							try
							{
								#region refresh_samba_grid
								sambadb_connection_string = Application.Current.Properties["connection_string"].ToString();
								sambadb_sqlConnection = new SqlConnection(sambadb_connection_string);
								sambadb_cmdText = "select top 100 * from in_takeaway_orders order by id desc";
								sambadb_sqlCommand = new SqlCommand(sambadb_cmdText, sambadb_sqlConnection);
								sambadb_sda = new SqlDataAdapter(sambadb_sqlCommand);
								sambadb_dt = new DataTable("in_takeaway_orders");
								sambadb_sda.Fill(sambadb_dt);
								order_grid.ItemsSource = sambadb_dt.DefaultView;
								#endregion

								#region add_customer_to_samba_pos

								// The entity name depends on customer_name_mapping. With the
								// default mapping, a customer "Ann" with phone "+1234" becomes
								// "Ann-1234"; with "Name" the result is "Ann", and with "Phone" it
								// is "1234". An existing entity has its custom data updated
								// instead of being added again.
								if (musterivarmi(siparisler_musteri.name, siparisler_musteri.phoneNumber) == false)
								{
									musteriac(siparisler_musteri.name, siparisler_musteri.phoneNumber, siparisler_musteri.street, siparisler_musteri.streetNumber, siparisler_musteri.postalCode, siparisler_musteri.companyName, siparisler_musteri.city, siparisler_musteri.extraAddressInfo);
									string musteritelefon = siparisler_musteri.phoneNumber.Replace("+", "");
									sonuc = siparisler_musteri.name + "-" + musteritelefon;
									if (customer_name_mapping == "Name + Phone")
									{
										sonuc = siparisler_musteri.name + "-" + musteritelefon;
									}
									if (customer_name_mapping == "Name")
									{
										sonuc = siparisler_musteri.name;
									}
									if (customer_name_mapping == "Phone")
									{
										sonuc = musteritelefon;
									}
								}
								else
								{
									musteriguncelle(siparisler_musteri.name, siparisler_musteri.phoneNumber, siparisler_musteri.street, siparisler_musteri.streetNumber, siparisler_musteri.postalCode, siparisler_musteri.companyName, siparisler_musteri.city, siparisler_musteri.extraAddressInfo);
									string musteritelefon = siparisler_musteri.phoneNumber.Replace("+", "");
									sonuc = siparisler_musteri.name + "-" + musteritelefon;
									if (customer_name_mapping == "Name + Phone")
									{
										sonuc = siparisler_musteri.name + "-" + musteritelefon;
									}
									if (customer_name_mapping == "Name")
									{
										sonuc = siparisler_musteri.name;
									}
									if (customer_name_mapping == "Phone")
									{
										sonuc = musteritelefon;
									}
								}

								#endregion

								#region add delivery fee

								// The fee is added to the ticket as a calculation, even when it is
								// zero.
								WebClient client_fee = new WebClient();
								client_fee.Encoding = System.Text.Encoding.UTF8;
								// decimal.ToString follows the current culture, so a decimal comma
								// is turned into a dot: 2.50 printed as "2,50" becomes "2.50".
								string deliveryfee = siparisler.deliveryCosts.ToString();
								deliveryfee = deliveryfee.Replace(",", ".");
								var values = new Dictionary<string, string>
								{
									{ "query", "mutation m {addCalculationToTerminalTicket(terminalId:\"" + terminal_id + "\",calculationName:\"" + samba_delivery.Text + "\",amount:" + deliveryfee + "){id}}"},
								};
								if (debugmode.Text == "Logging")
									db_controls.logging("mutation m {addCalculationToTicket(terminalId:\"" + terminal_id + "\",calculationName:\"" + samba_tip.Text + "\",amount:" + siparisler.deliveryCosts.ToString() + "){id}}");
								client_fee.Headers.Add("Authorization", "Bearer " + access_token);
								client_fee.Headers[HttpRequestHeader.ContentType] = "application/json";
								client_fee.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
								#endregion

								#region add products
								// Each product is created in SambaPOS when missing and then added
								// to the ticket. A failure for one product is written to the
								// console, and the loop moves on.
								foreach (var item in siparisler_urunler)
								{

									db_controls.sambaurunisimduzelt(item.name);

									#region add to products table
									// urunvarmi returns true when getProduct answers with a product. A
									// product that the point-of-sale does not have is created here.
									if (urunvarmi(item.name) == false)
									{
										try
										{
											WebClient client1 = new WebClient();
											client1.Encoding = System.Text.Encoding.UTF8;
											// Commas become dots before GraphQLNumber parses the
											// price with the invariant culture, where a comma
											// would be read as a group separator.
											string fiyat = item.price.Replace(",", ".");
											values = new Dictionary<string, string>
											{
												{ "query", "mutation m {addProduct (name:\"" + GraphQLText(item.name) + "\",groupCode:\"" + GraphQLText(item.category) + "\",portions:[{name:\"" + default_portion + "\",price:" + GraphQLNumber(fiyat) + ",multiplier: 1}]){id,portions{id}}}"},
											};
											client1.Headers.Add("Authorization", "Bearer " + access_token);
											client1.Headers[HttpRequestHeader.ContentType] = "application/json";
											var urun = client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

											JObject json_tiket1 = JObject.Parse(urun);

											dynamic data_tiket1 = json_tiket1["data"]["addProduct"];
											int product_id = data_tiket1.GetValue("id");
											db_controls.postrefresh(access_token);
										}
										catch (Exception urun_add_error)
										{
											Console.WriteLine(urun_add_error.Message);
										}
									}
									#endregion

									#region add product to ticket

									try
									{

										// Builds the orderTags text from the side dishes and the
										// product remark, one "Default=<text>=0" entry per item,
										// joined by commas. For example, side dishes "Cola"
										// counted 2 and "Fries" counted 1, plus the remark "no
										// salt", give "Default=Cola *
										// 2=0,Default=Fries=0,Default=no salt=0".
										string addition = "";

										#region side dishes names to string
										try
										{
											int startsidedish = 0;
											// Side dishes of this product are grouped by name,
											// with counts and prices summed. Two rows of "Fries"
											// with count 1 each therefore show as "Fries * 2".
											sql_cmdText = "select  name,sum(count) as count,sum(price) as price from in_takeaway_order_product_sidedishes where order_id=" + kayit_id + " and order_product_id=" + item.id + " group by name";
											sql_sqlConnection.Open();
											using (SqlCommand sql_sqlCommand = new SqlCommand(sql_cmdText, sql_sqlConnection))
											{
												SqlDataReader sidedishreader = sql_sqlCommand.ExecuteReader();
												while (sidedishreader.Read())
												{
													string sidedish = "";
													// Both branches build the same text, so a summed
													// price above or below zero changes nothing, and
													// every entry carries 0 as its price.
													if (Convert.ToDecimal(sidedishreader["price"]) > 0)
													{
														if (sidedishreader["count"].ToString() != "1")
														{
															sidedish = sidedishreader["name"].ToString() + " * " + sidedishreader["count"].ToString();
														}
														else
														{
															sidedish = sidedishreader["name"].ToString();
														}
													}
													else
													{
														if (sidedishreader["count"].ToString() != "1")
														{
															sidedish = sidedishreader["name"].ToString() + " * " + sidedishreader["count"].ToString();
														}
														else
														{
															sidedish = sidedishreader["name"].ToString();
														}
													}
													// Add to addition
													if (startsidedish == 0)
													{
														addition = "Default=" + sidedish + "=0";
													}
													else
													{
														addition = addition + ",Default=" + sidedish + "=0";
													}
													startsidedish = 1;
												}
												sidedishreader.Close();
											}

											sql_sqlConnection.Close();
											// The remark was already stripped of "=" and commas
											// when it was stored and read back, so it keeps the
											// entry format intact. Without side dishes, it becomes
											// the only entry.
											if (item.remark != "")
											{
												string remarktemp = item.remark;
												remarktemp = remarktemp.Replace("\n", String.Empty);
												remarktemp = remarktemp.Replace("\r", String.Empty);
												remarktemp = remarktemp.Replace("\t", String.Empty);
												if (startsidedish == 0)
												{
													addition = "Default=" + remarktemp + "=0";
												}
												else
												{
													addition = addition + ",Default=" + remarktemp + "=0";
												}

											}
										}
										catch (Exception ek_error)
										{
											// When the side dish read fails, the product still
											// goes to the ticket with whatever addition text was
											// built so far.
											sql_sqlConnection.Close();
											Console.WriteLine(ek_error.Message);
										}
										#endregion 

										string fiyat_ticket = item.price.Replace(",", ".");
										WebClient client2 = new WebClient();
										client2.Encoding = System.Text.Encoding.UTF8;
										// Adds the product at the price stored with the order row
										// and at its count. The name and tags pass through
										// GraphQLText, so quotes and backslashes are escaped.
										values = new Dictionary<string, string>
										{
											{ "query", "mutation m {addOrderToTerminalTicket(terminalId:\"" + terminal_id + "\",productName:\"" + GraphQLText(item.name) + "\"" + ",price:" + GraphQLNumber(fiyat_ticket) + ",quantity: " + item.count + ",portion:\"" + default_portion + "\",orderTags:\"" + GraphQLText(addition) +"\"){ orders{uid}}}"},
										};
										if (debugmode.Text == "Logging")
											db_controls.logging("mutation m {addOrderToTerminalTicket(terminalId:\"" + terminal_id + "\",productName:\"" + item.name + "\"" + ",price:" + fiyat_ticket + ",quantity:" + item.count + ",portion:\"" + default_portion + "\",orderTags:\"" + addition + "\"){orders{uid}}}");
										client2.Headers.Add("Authorization", "Bearer " + access_token);
										client2.Headers[HttpRequestHeader.ContentType] = "application/json";
										var urun2 = client2.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

									JObject json_tiket = JObject.Parse(urun2);

										// The response is only parsed here. An error body without
										// data makes this throw, and the catch below handles it.
										dynamic data_tiket = json_tiket["data"];
										dynamic data_ticket = data_tiket["addOrderToTerminalTicket"]["orders"];
									}
									catch (Exception urunekleme_hatasi)
									{
										Console.WriteLine(urunekleme_hatasi.Message);
									}
									#endregion

								}
								#endregion

								#region add dicounts
								// Each discount goes to the ticket as a product line. A
								// zero-priced product is created when missing, its default portion
								// price is set to the discount's negative price, and an order line
								// of that product is added with the discount's count.
								foreach (var item in siparisler_indirimler)
								{


									db_controls.sambaurunisimduzelt(item.name);

									// Trailing spaces are trimmed from the name before the lookup,
									// the price update and the ticket line.
									string indirimbasa = item.name.TrimEnd();

									#region add to products table
									if (urunvarmi(indirimbasa) == false)
									{

										try
										{

											WebClient client1 = new WebClient();
											client1.Encoding = System.Text.Encoding.UTF8;
											string fiyat = item.price.Replace(",", ".");
											values = new Dictionary<string, string>
											{
												{ "query", "mutation m {addProduct (name:\"" + GraphQLText(item.name) + "\",portions:[{name:\"" + default_portion + "\",price:0,multiplier: 1}]){id,portions{id}}}"},
											};
											client1.Headers.Add("Authorization", "Bearer " + access_token);
											client1.Headers[HttpRequestHeader.ContentType] = "application/json";
											var urun = client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

											JObject json_tiket1 = JObject.Parse(urun);

											dynamic data_tiket1 = json_tiket1["data"]["addProduct"];
											int product_id = data_tiket1.GetValue("id");
											db_controls.postrefresh(access_token);
										}
										catch (Exception urun_add_error)
										{
											Console.WriteLine(urun_add_error.Message);
										}
									}
									#endregion


									try
									{
										string fiyat_ticket = item.price.Replace(",", ".");
										#region update price
										WebClient client3 = new WebClient();
										client3.Encoding = System.Text.Encoding.UTF8;

										values = new Dictionary<string, string>
										{
											{ "query", "mutation m {updateProductPrice(name:\"" + GraphQLText(indirimbasa) + "\"" + ",price:" + GraphQLNumber(fiyat_ticket) + ",notifyClients:true,portion:\"" + default_portion + "\"){id}}"},
										};
										if (debugmode.Text == "Logging")
											db_controls.logging("mutation m {updateProductPrice(name:\"" + indirimbasa + "\"" + ",price:" + fiyat_ticket + ",notifyClients:true,portion:\"" + default_portion + "\"){id}}");
										client3.Headers.Add("Authorization", "Bearer " + access_token);
										client3.Headers[HttpRequestHeader.ContentType] = "application/json";
										client3.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
										#endregion

										#region add to ticket
										WebClient client2 = new WebClient();
										client2.Encoding = System.Text.Encoding.UTF8;
										values = new Dictionary<string, string>
										{
											{ "query", "mutation m {addOrderToTerminalTicket(terminalId:\"" + terminal_id + "\",productName:\"" + GraphQLText(indirimbasa) + "\"" + ",price:" + GraphQLNumber(fiyat_ticket) + ",quantity: " + item.count + ",portion:\"" + default_portion + "\"){ orders{uid}}}"},
										};
										if (debugmode.Text == "Logging")
											db_controls.logging("mutation m {addOrderToTerminalTicket(terminalId:\"" + terminal_id + "\",productName:\"" + indirimbasa + "\"" + ",price:" + fiyat_ticket + ",quantity:" + item.count + ",portion:\"" + default_portion + "\"){orders{uid}}}");
										client2.Headers.Add("Authorization", "Bearer " + access_token);
										client2.Headers[HttpRequestHeader.ContentType] = "application/json";
										var urun2 = client2.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

										JObject json_tiket = JObject.Parse(urun2);

										dynamic data_tiket = json_tiket["data"];
										dynamic data_ticket = data_tiket["addOrderToTerminalTicket"]["orders"];

										#endregion
									}
									catch (Exception indirimekleme_hatasi)
									{
										Console.WriteLine(indirimekleme_hatasi.Message);
									}
								}
								#endregion

								// Holds the extra time and date tag entries for a scheduled order;
								// it stays empty for "ASAP".
								string requestedDeliveryTime = "";
								#region close ticket and set ticket state
								if (siparisler.requestedDeliveryTime == "ASAP")
								{
								}
								else
								{
									// DateTime.Parse reads the stored text in the current culture
									// and converts a time with an offset to local time. The tags
									// show its short time and short date.
									DateTime time_ticket_deliver_time = DateTime.Parse(siparisler.requestedDeliveryTime);

									requestedDeliveryTime = "{tagName: \"Tijd\",tag: \"" + time_ticket_deliver_time.ToShortTimeString() + "\"},{tagName: \"Datum\",tag: \"" + time_ticket_deliver_time.ToShortDateString() + "\"},";
								}

								// Every ticket gets the same Source state.
								string states = "states:[{ stateName: \"Source\",state: \"Thuisbezorgd\"}]";

								// The payment tag is "Contant" only for "cash". Any other method,
								// including an empty one, gives "Thuisbezorgd".
								string paymentmethod = siparisler.paymentMethod;

								if (paymentmethod == "cash")
								{
									paymentmethod = "Contant";
								}
								else
								{
									paymentmethod = "Thuisbezorgd";
								}

								// The configured method tag, with the pickup or delivery value
								// chosen by orderType in the same way as the terminal.
								string ekkategori = "";
								if (siparisler.orderType == "pickup")
								{
									ekkategori = "{tagName: \"" + ordertag_method + "\",tag: \"" + ordertag_pickup + "\"},";
								}
								else
								{
									ekkategori = "{tagName: \"" + ordertag_method + "\",tag: \"" + ordertag_delivery + "\"},";
								}

								string paywith = siparisler.paysWith;
								// paysWith was stored as empty text when the platform sent none, so
								// Replace here does not meet a null value.
								paywith = paywith.Replace(",", ".");

								// The remark was already flattened at insert and read; line breaks
								// are stripped once more before the note goes into the mutation
								// through GraphQLText.
								string remarktemp_tiket_remark = siparisler.remark;

								// Remove white space
								remarktemp_tiket_remark = remarktemp_tiket_remark.Replace("\n", String.Empty);
								remarktemp_tiket_remark = remarktemp_tiket_remark.Replace("\r", String.Empty);
								remarktemp_tiket_remark = remarktemp_tiket_remark.Replace("\t", String.Empty);

								// Entries are joined with trailing commas, so
								// requestedDeliveryTime and ekkategori each end in a comma. The
								// Betaalmethode entry must therefore stay last to close the list
								// without one.
								string tags = "tags:[{tagName: \"Ordernummer\",tag: \"" + GraphQLText(siparisler.publicReference) + "\"},{tagName: \"Klant wil betalen met\",tag: \"" + GraphQLText(paywith) + "\"}," + requestedDeliveryTime + ekkategori + "{tagName: \"Betaalmethode\",tag: \"" + paymentmethod + "\"}]";
								WebClient client_ticket1 = new WebClient();
								client_ticket1.Encoding = System.Text.Encoding.UTF8;
								values = new Dictionary<string, string>{
									{ "query", "mutation m {updateTerminalTicket(terminalId:\"" + terminal_id + "\",note:\"" + GraphQLText(remarktemp_tiket_remark) + "\"" + "," + states + "," + tags + ")}"},};
								if (debugmode.Text == "Logging")
									db_controls.logging("mutation m {updateTerminalTicket(terminalId:\"" + terminal_id + "\",note:\"" + remarktemp_tiket_remark + "\"" + "," + states + "," + tags + ")}");
								client_ticket1.Headers.Add("Authorization", "Bearer " + access_token);
								client_ticket1.Headers[HttpRequestHeader.ContentType] = "application/json";
								client_ticket1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

								#endregion

								#region change entity type of ticket
								// Attaches the customer entity to the ticket under sonuc, the same
								// name that musterivarmi and musteriac built.
								WebClient client_ent2 = new WebClient();
								client_ent2.Encoding = System.Text.Encoding.UTF8;
								values = new Dictionary<string, string>
								{
									{ "query", "mutation m {changeEntityOfTerminalTicket (terminalId:\"" + terminal_id + "\",type:\"" + samba_entity.Text + "\",name:\"" + GraphQLText(sonuc) + "\"){uid}}"},
								};
								if (debugmode.Text == "Logging")
									db_controls.logging("mutation m {changeEntityOfTerminalTicket (terminalId:\"" + terminal_id + "\",type:\"" + samba_entity.Text + "\",name:\"" + sonuc + "\"){uid}}");
								client_ent2.Headers.Add("Authorization", "Bearer " + access_token);
								client_ent2.Headers[HttpRequestHeader.ContentType] = "application/json";
								client_ent2.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
								#endregion

								#region add payment
								// A payment is added only when the stored isPaid text is exactly
								// "true". It pays the full totalPrice with the configured payment
								// type.
								if (siparisler.isPaid == "true")
								{
									// Same culture step as the fee: the decimal's comma becomes a
									// dot.
									string toplamfiyat_payment = siparisler.totalPrice.ToString();
									toplamfiyat_payment = toplamfiyat_payment.Replace(",", ".");
									WebClient client_payment = new WebClient();
									client_payment.Encoding = System.Text.Encoding.UTF8;
									values = new Dictionary<string, string>
									{
										{ "query", "mutation m {payTerminalTicket(terminalId:\"" + terminal_id + "\", paymentTypeName:\"" + samba_payment.Text + "\",  description: \"" + samba_payment.Text + "\",    executePaymentProcessors: true, amount :"+ toplamfiyat_payment + ")}"},
									};
									if (debugmode.Text == "Logging")
										db_controls.logging("mutation m {payTerminalTicket(terminalId:\"" + terminal_id + "\", paymentTypeName:\"" + samba_payment.Text + "\",  description: \"" + samba_payment.Text + "\",    executePaymentProcessors: true, amount :" + toplamfiyat_payment + ")}");
									client_payment.Headers.Add("Authorization", "Bearer " + access_token);
									client_payment.Headers[HttpRequestHeader.ContentType] = "application/json";
									client_payment.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
								}

								#endregion
							}
							catch (Exception ticket_error)
							{
								if (debugmode.Text == "Logging")
									db_controls.logging("Main Timer Error: " + ticket_error.Message);
							}

							#region return true and write state

							// The row is marked recorded and given the ticket uid after the ticket
							// is filled and paid, or after one of those steps failed. This happens
							// before the ticket is closed and before the platform status calls.
							sql_cmdText = "update in_takeaway_orders set recorded=1, samba_ticket_id=@ticket_uid where id=" + kayit_id;
							sql_sqlConnection.Open();
							SqlCommand sql_sqlCommand1 = new SqlCommand(sql_cmdText, sql_sqlConnection);
							// The uid is passed as a parameter, and a null uid is stored as empty
							// text.
							sql_sqlCommand1.Parameters.AddWithValue("@ticket_uid", ticket_uid ?? "");
							sql_sqlCommand1.ExecuteNonQuery();
							sql_sqlConnection.Close();


							#endregion

							#region close ticket

							// Closes the ticket that createTerminalTicket opened on this terminal.
							// No later call in this loop adds anything to it.
							db_controls.closeTerminalTicket(access_token, terminal_id);

							#endregion

							#region update ticket state 1 Acceptation
							db_controls.postticketrefresh(access_token, ticket_uid);
							db_controls.postrefresh(access_token);

							#region send restaurant accepted information
							// Tells the platform the order was printed, identified by its id and
							// key.
							String urlstate = "https://posapi.takeaway.com/1.0/status";
							HttpWebRequest httpWebRequestticketstate = (HttpWebRequest)WebRequest.Create(urlstate);
							httpWebRequestticketstate.ContentType = "application/json";
							httpWebRequestticketstate.Method = "POST";
							// Enables TLS 1.0, 1.1 and 1.2 for all later HTTPS requests in the
							// process, not just this one.
							ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
							using (var streamWriter = new StreamWriter(httpWebRequestticketstate.GetRequestStream()))
							{
								var json_ticket2 = new JavaScriptSerializer().Serialize(new
								{
									orderId = siparisler.id,
									orderKey = siparisler.orderKey,
									state = "printed"
								});
								streamWriter.Write(json_ticket2);
								streamWriter.Flush();
								streamWriter.Close();
							}

							// An error status throws here and ends the phase for this cycle. By
							// this point the row is already marked recorded.
							var httpResponseid = (HttpWebResponse)httpWebRequestticketstate.GetResponse();
							using (var streamReader = new StreamReader(httpResponseid.GetResponseStream()))
							{
								var result = streamReader.ReadToEnd();
								if (debugmode.Text == "Logging")
									db_controls.logging("Ticket State Update 1:" + result);
							}
							#endregion
							#endregion

							#region update ticket state 2 take time

							#region take time must be 30 min then create new food time

							// For "ASAP" orders, the delivery time sent is the order date plus
							// delivery_time minutes, in UTC. For example, an order at 12:00 local
							// time with 30 minutes becomes 12:30 local time and is then converted
							// to UTC.
							DateTime orderDate = DateTime.Parse(siparisler.orderDate);
							orderDate = orderDate.AddMinutes(delivery_time);

							orderDate = orderDate.ToUniversalTime();

							HttpWebRequest httpWebRequestticketstate1 = (HttpWebRequest)WebRequest.Create(urlstate);
							httpWebRequestticketstate1.ContentType = "application/json";
							httpWebRequestticketstate1.Method = "POST";
							string newdelivertime = "";


							// In the format, T and Z are copied as literal characters, so the text
							// reads as an ISO time marked as UTC. The colons follow the current
							// culture's time separator.
							if (siparisler.requestedDeliveryTime == "ASAP")
							{
								newdelivertime = orderDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
							}
							else
							{
								// For a scheduled order, the requested time text is sent unchanged
								// as newDeliveryTime.
								orderDate = DateTime.Parse(siparisler.requestedDeliveryTime).ToUniversalTime();
								newdelivertime = siparisler.requestedDeliveryTime;
							}

							using (var streamWriter2 = new StreamWriter(httpWebRequestticketstate1.GetRequestStream()))
							{
								var json_ticket3 = new JavaScriptSerializer().Serialize(new
								{
									orderId = siparisler.id,
									orderKey = siparisler.orderKey,
									state = "confirmed_change_delivery_time",
									newDeliveryTime = newdelivertime
								});
								if (debugmode.Text == "Logging")
									db_controls.logging("Ticket State Update 2:" + json_ticket3);
								streamWriter2.Write(json_ticket3);
								streamWriter2.Flush();
								streamWriter2.Close();
							}

							var httpResponseid2 = (HttpWebResponse)httpWebRequestticketstate1.GetResponse();
							using (var streamReader2 = new StreamReader(httpResponseid2.GetResponseStream()))
							{
								var result2 = streamReader2.ReadToEnd();
								if (debugmode.Text == "Logging")
									db_controls.logging("Ticket State Update 2:" + result2);
							}
							#endregion
							#endregion
						}
						#endregion

						#region other_state_update
						#region check not transmitted orders

						// Ticket uids returned by order_gonderilmemis. Each ticket's states are
						// read from the Tickets table and compared with the configured state name
						// and values.
						List<string> samba_order_not_transfered = db_controls.order_gonderilmemis();
						foreach (string sambadb_ticket_uid in samba_order_not_transfered)
						{
							refreshtoken();
							string sambadb_connection_string_osa = Application.Current.Properties["connection_string"].ToString();
							string get_tickets_states = "select TicketStates from tickets where Ticketuid=@ticket_uid";
							SqlConnection sqlConnection = new SqlConnection(sambadb_connection_string_osa);
							// A second connection is needed for the update below, because the
							// first one still has the reader open.
							SqlConnection sqlConnection2 = new SqlConnection(sambadb_connection_string_osa);
							try
							{
								sqlConnection.Open();

								using (SqlCommand sqlCommand = new SqlCommand(get_tickets_states, sqlConnection))
								{
									sqlCommand.Parameters.AddWithValue("@ticket_uid", sambadb_ticket_uid ?? "");
									SqlDataReader reader = sqlCommand.ExecuteReader();
									while (reader.Read())
									{
										// TicketStates holds a JSON array of ticket_state objects.
										string gelenstate = reader["TicketStates"].ToString();
										var Jsonstate = JsonConvert.DeserializeObject<List<ticket_state>>(gelenstate);
										foreach (var degiskenler in Jsonstate)
										{
											#region state In Delivery
											// A state entry whose name matches
											// samba_delivery_state and whose value matches
											// samba_in_delivery sends "in_delivery" to the
											// platform. Nothing is written locally for this state.
											if (degiskenler.SN == samba_delivery_state.Text && degiskenler.S == samba_in_delivery.Text)
											{
												String urlticketstate = "https://posapi.takeaway.com/1.0/status";
												HttpWebRequest httpWebRequestticketstate = (HttpWebRequest)WebRequest.Create(urlticketstate);
												httpWebRequestticketstate.ContentType = "application/json";
												httpWebRequestticketstate.Method = "POST";
												ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
												SecurityProtocolType.Tls11 |
												SecurityProtocolType.Tls12;

												using (var streamWriter = new StreamWriter(httpWebRequestticketstate.GetRequestStream()))
												{
													// order_id_bul and order_key_bul look up the
													// platform order id and key from the ticket uid.
													var json_ticket = new JavaScriptSerializer().Serialize(new
													{
														orderId = db_controls.order_id_bul(sambadb_ticket_uid),
														orderKey = db_controls.order_key_bul(sambadb_ticket_uid),
														state = "in_delivery"
													});
													streamWriter.Write(json_ticket);
													streamWriter.Flush();
													streamWriter.Close();
												}

												var httpResponseid = (HttpWebResponse)httpWebRequestticketstate.GetResponse();
												using (var streamReader = new StreamReader(httpResponseid.GetResponseStream()))
												{
													var result = streamReader.ReadToEnd();
													if (debugmode.Text == "Logging")
														db_controls.logging("Ticket State Update (" + sambadb_ticket_uid + "):" + result);
												}
											}
											#endregion

											#region state delivered
											// A matching delivered value sends "delivered" to the
											// platform, then sets delivered to '1' on the row with
											// this ticket uid.
											if (degiskenler.SN == samba_delivery_state.Text && degiskenler.S == samba_delivered.Text)
											{
												String urlticketstate = "https://posapi.takeaway.com/1.0/status";
												HttpWebRequest httpWebRequestticketstate = (HttpWebRequest)WebRequest.Create(urlticketstate);
												httpWebRequestticketstate.ContentType = "application/json";
												httpWebRequestticketstate.Method = "POST";
												ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
												SecurityProtocolType.Tls11 |
												SecurityProtocolType.Tls12;

												using (var streamWriter = new StreamWriter(httpWebRequestticketstate.GetRequestStream()))
												{
													var json_ticket = new JavaScriptSerializer().Serialize(new
													{
														orderId = db_controls.order_id_bul(sambadb_ticket_uid),
														orderKey = db_controls.order_key_bul(sambadb_ticket_uid),
														state = "delivered"
													});
													streamWriter.Write(json_ticket);
													streamWriter.Flush();
													streamWriter.Close();
												}

												var httpResponseid = (HttpWebResponse)httpWebRequestticketstate.GetResponse();
												using (var streamReader = new StreamReader(httpResponseid.GetResponseStream()))
												{
													var result = streamReader.ReadToEnd();
													if (debugmode.Text == "Logging")
														db_controls.logging("Ticket State Update (" + sambadb_ticket_uid + "):" + result);
												}

												get_tickets_states = "update in_takeaway_orders set delivered='1'  where samba_ticket_id=@ticket_uid";
												sqlConnection2.Open();
												SqlCommand sql_sqlCommand = new SqlCommand(get_tickets_states, sqlConnection2);
												sql_sqlCommand.Parameters.AddWithValue("@ticket_uid", sambadb_ticket_uid ?? "");
												sql_sqlCommand.ExecuteNonQuery();
												sqlConnection2.Close();

											}
											#endregion
										}
									}
									reader.Close();
								}
								sqlConnection.Close();
							}
							catch (Exception getstates_to_db_error)
							{
								// A failure for one ticket is logged in Logging mode, and the loop
								// moves on to the next uid.
								sqlConnection.Close();
								if (debugmode.Text == "Logging")
									db_controls.logging("Update Error: " + getstates_to_db_error.Message);
							}

						}
						#endregion
						#endregion

						#endregion
					}
					catch (Exception urun_samba_aktarim_error)
					{
						if (debugmode.Text == "Logging")
							db_controls.logging("Main Timer Error: " + urun_samba_aktarim_error.Message);
					}
					#endregion
				}
				finally
				{
					// Runs after both phases, even when an exception escapes them.
					timer.IsEnabled = true;
				}
			#endregion
			}

		}

		/// <summary>
		/// Serializes value with Json.NET without quoting property names, then drops the outer
		/// braces to give GraphQL argument text. For example, new { a = 1, b = "x" } becomes
		/// a:1,b:"x".
		/// </summary>
		private static string SerializeWithoutQuote(object value)
		{
			var serializer = JsonSerializer.Create(null);

			var stringWriter = new StringWriter();
			using (var jsonTextWriter = new JsonTextWriter(stringWriter))
			{
				jsonTextWriter.QuoteName = false;
				serializer.Serialize(jsonTextWriter, value);
				var result = stringWriter.ToString();
				result = result.Substring(1, result.Length - 2); // remove {}
				return result;
			}
		}

		/// <summary>
		/// Escapes text for use inside a double-quoted GraphQL string by JSON-encoding it and
		/// removing the surrounding quotes; null gives empty text. For example, He said "hi"
		/// becomes He said \"hi\", and a backslash becomes two.
		/// </summary>
		private static string GraphQLText(string value)
		{
			string quoted = JsonConvert.ToString(value ?? "");
			return quoted.Substring(1, quoted.Length - 2);
		}

		/// <summary>
		/// Reads a dot-decimal number with the invariant culture and prints it the same way, so the
		/// GraphQL literal never contains a culture's comma. "3.50" stays "3.50", but "2,50" would
		/// parse as 250 because the comma is a group separator, so callers swap commas for dots
		/// first. Text that is not a number throws FormatException.
		/// </summary>
		private static string GraphQLNumber(string value)
		{
			return decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
		}

		#region controls

		/// <summary>
		/// Checks whether a product with this name exists in SambaPOS. It first posts a cache reset
		/// so that a product just added is seen, then queries getProduct. Any failure returns
		/// false, which makes the caller try to add the product.
		/// </summary>
		private bool urunvarmi(string urun)
		{
			try
			{
				#region Cache Reset
				WebClient client1 = new WebClient();
				var values1 = new Dictionary<string, string>
				{
					{ "query", "mutation {postResetCacheMessage{id}}"},
				};
				client1.Headers.Add("Authorization", "Bearer " + access_token);
				client1.Headers[HttpRequestHeader.ContentType] = "application/json";
				client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values1));
				#endregion

				#region check_product
				WebClient client = new WebClient();
				client.Encoding = System.Text.Encoding.UTF8;
				var values = new Dictionary<string, string>
				{
					{ "query", "query {getProduct(name:\"" + GraphQLText(urun) + "\"){id}}"},
				};

				client.Headers.Add("Authorization", "Bearer " + access_token);
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				var sonuc = client.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

				JObject json = JObject.Parse(sonuc);
				JToken check = json["data"]["getProduct"];
				// The product exists when data.getProduct is not null.
				return check != null && check.Type != JTokenType.Null;
				#endregion 
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Checks whether the customer entity exists under the name the mapping produces, using
		/// isEntityExists on the configured entity type. A cache reset is posted after the query.
		/// Any failure is logged in Logging mode and returns false, so the caller then adds the
		/// entity.
		/// </summary>
		private bool musterivarmi(string customername, string phone)
		{
			try
			{
				// These rules repeat in musteriac, musteriguncelle and timer_Tick. All four must
				// give the same name, or the lookup, the creation and the ticket entity will not
				// match.
				string musteritelefon = phone.Replace("+", "");
				string sbmustericustomername = customername + "-" + musteritelefon;
				if (customer_name_mapping == "Name + Phone")
				{
					sbmustericustomername = customername + "-" + musteritelefon;
				}
				if (customer_name_mapping == "Name")
				{
					sbmustericustomername = customername;
				}
				if (customer_name_mapping == "Phone")
				{
					sbmustericustomername = musteritelefon;
				}
				WebClient client = new WebClient();
				client.Encoding = System.Text.Encoding.UTF8;
				var values = new Dictionary<string, string>
				{
					{ "query", "query {isEntityExists(type:\"" + samba_entity.Text + "\",name:\"" + GraphQLText(sbmustericustomername) + "\")}"},
				};

				client.Headers.Add("Authorization", "Bearer " + access_token);
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				var sonuc = client.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

				WebClient client1 = new WebClient();
				var values1 = new Dictionary<string, string>
				{
					{ "query", "mutation {postResetCacheMessage{id}}"},
				};
				client1.Headers.Add("Authorization", "Bearer " + access_token);
				client1.Headers[HttpRequestHeader.ContentType] = "application/json";
				client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values1));

				JObject json = JObject.Parse(sonuc);
				dynamic data = json["data"];
				dynamic check = data["isEntityExists"];

				// The JSON boolean is returned through a dynamic conversion to bool.
				return check;

			}
			catch (Exception ex)
			{
				db_controls db_controls = new db_controls();
				if (debugmode.Text == "Logging")
					db_controls.logging("Error: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Creates the customer entity with seven custom data values, named by the configured field
		/// names. Street and street number are joined with a space, and plus signs are removed from
		/// the phone value. Failures are only logged, and only in Logging mode.
		/// </summary>
		private void musteriac(string customername, string phone, string street, string streetnumber, string postalcode, string companyname, string city, string extra)
		{
			try
			{
				string musteritelefon = phone.Replace("+", "");
				string sbmustericustomername = customername + "-" + musteritelefon;
				if (customer_name_mapping == "Name + Phone")
				{
					sbmustericustomername = customername + "-" + musteritelefon;
				}
				if (customer_name_mapping == "Name")
				{
					sbmustericustomername = customername;
				}
				if (customer_name_mapping == "Phone")
				{
					sbmustericustomername = musteritelefon;
				}
				string formmutation = "mutation m{addEntity(entity:{entityType:\"" + samba_entity.Text + "\",name: \"" + GraphQLText(sbmustericustomername) + "\",customData:[";
				formmutation = formmutation + "{ name: \"" + customername_f + "\",value: \"" + GraphQLText(customername) + "\"},";
				formmutation = formmutation + "{ name: \"" + companyname_f + "\",value: \"" + GraphQLText(companyname) + "\"},";
				formmutation = formmutation + "{ name: \"" + street_f + "\" ,value: \"" + GraphQLText(street + " " + streetnumber) + "\"},";
				formmutation = formmutation + "{ name: \"" + postalcode_f + "\",value: \"" + GraphQLText(postalcode) + "\"},";
				formmutation = formmutation + "{ name: \"" + city_f + "\",value: \"" + GraphQLText(city) + "\"},";
				formmutation = formmutation + "{ name: \"" + extra_f + "\",value: \"" + GraphQLText(extra) + "\"},";
				formmutation = formmutation + "{ name: \"" + phone_f + "\",value: \"" + GraphQLText(musteritelefon) + "\"}]}) { name} }";

				WebClient client = new WebClient();
				client.Encoding = System.Text.Encoding.UTF8;
				var values = new Dictionary<string, string>
				{
					{ "query", formmutation},
				};

				client.Headers.Add("Authorization", "Bearer " + access_token);
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				client.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
			}
			catch (Exception ex)
			{
				db_controls db_controls = new db_controls();
				if (debugmode.Text == "Logging")
					db_controls.logging("Error: " + ex.Message);
			}
		}

		/// <summary>
		/// Updates six custom data values of an existing entity, with one updateEntityCustomData
		/// mutation each, in a fixed order. The entity name is built as in musterivarmi. A failure
		/// stops the remaining updates and is logged in Logging mode.
		/// </summary>
		private void musteriguncelle(string customername, string phone, string street, string streetnumber, string postalcode, string companyname, string city, string extra)
		{
			try
			{
				string musteritelefon = phone.Replace("+", "");
				string sbmustericustomername = customername + "-" + musteritelefon;
				if (customer_name_mapping == "Name + Phone")
				{
					sbmustericustomername = customername + "-" + musteritelefon;
				}
				if (customer_name_mapping == "Name")
				{
					sbmustericustomername = customername;
				}
				if (customer_name_mapping == "Phone")
				{
					sbmustericustomername = musteritelefon;
				}
				string entityname_text = GraphQLText(sbmustericustomername);
				string companyname_mutasyon = "mutation m{updateEntityCustomData(entityTypeName: \"" + samba_entity.Text + "\", entityName: \"" + entityname_text + "\", name: \"" + companyname_f + "\", value: \"" + GraphQLText(companyname) + "\")}";
				string street_mutasyon = "mutation m{updateEntityCustomData(entityTypeName: \"" + samba_entity.Text + "\", entityName: \"" + entityname_text + "\", name: \"" + street_f + "\", value: \"" + GraphQLText(street + " " + streetnumber) + "\")}";
				string customername_mutasyon = "mutation m{updateEntityCustomData(entityTypeName: \"" + samba_entity.Text + "\", entityName: \"" + entityname_text + "\", name: \"" + customername_f + "\", value: \"" + GraphQLText(customername) + "\")}";
				string postalcode_mutasyon = "mutation m{updateEntityCustomData(entityTypeName: \"" + samba_entity.Text + "\", entityName: \"" + entityname_text + "\", name: \"" + postalcode_f + "\", value: \"" + GraphQLText(postalcode) + "\")}";
				string city_mutasyon = "mutation m{updateEntityCustomData(entityTypeName: \"" + samba_entity.Text + "\", entityName: \"" + entityname_text + "\", name: \"" + city_f + "\", value: \"" + GraphQLText(city) + "\")}";
				string extra_mutasyon = "mutation m{updateEntityCustomData(entityTypeName: \"" + samba_entity.Text + "\", entityName: \"" + entityname_text + "\", name: \"" + extra_f + "\", value: \"" + GraphQLText(extra) + "\")}";

				WebClient client = new WebClient();
				client.Encoding = System.Text.Encoding.UTF8;
				var values = new Dictionary<string, string>
				{
					{ "query", companyname_mutasyon},
				};

				client.Headers.Add("Authorization", "Bearer " + access_token);
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				client.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));

				WebClient client1 = new WebClient();
				client1.Encoding = System.Text.Encoding.UTF8;
				var values1 = new Dictionary<string, string>
				{
					{ "query", street_mutasyon},
				};

				client1.Headers.Add("Authorization", "Bearer " + access_token);
				client1.Headers[HttpRequestHeader.ContentType] = "application/json";
				client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values1));

				WebClient client2 = new WebClient();
				client2.Encoding = System.Text.Encoding.UTF8;
				var values2 = new Dictionary<string, string>
				{
					{ "query", customername_mutasyon},
				};

				client2.Headers.Add("Authorization", "Bearer " + access_token);
				client2.Headers[HttpRequestHeader.ContentType] = "application/json";
				client2.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values2));

				WebClient client3 = new WebClient();
				client3.Encoding = System.Text.Encoding.UTF8;
				var values3 = new Dictionary<string, string>
				{
					{ "query", postalcode_mutasyon},
				};

				client3.Headers.Add("Authorization", "Bearer " + access_token);
				client3.Headers[HttpRequestHeader.ContentType] = "application/json";
				client3.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values3));

				WebClient client4 = new WebClient();
				client4.Encoding = System.Text.Encoding.UTF8;
				var values4 = new Dictionary<string, string>
				{
					{ "query", city_mutasyon},
				};

				client4.Headers.Add("Authorization", "Bearer " + access_token);
				client4.Headers[HttpRequestHeader.ContentType] = "application/json";
				client4.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values4));

				WebClient client5 = new WebClient();
				client5.Encoding = System.Text.Encoding.UTF8;
				var values5 = new Dictionary<string, string>
				{
					{ "query", extra_mutasyon},
				};

				client5.Headers.Add("Authorization", "Bearer " + access_token);
				client5.Headers[HttpRequestHeader.ContentType] = "application/json";
				client5.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values5));

				/////// clean
				client.Dispose();
				client1.Dispose();
				client3.Dispose();
				client4.Dispose();
				client5.Dispose();
			}
			catch (Exception ex)
			{
				db_controls db_controls = new db_controls();
				if (debugmode.Text == "Logging")
					db_controls.logging("Error: " + ex.Message);
			}
		}

		/// <summary>
		/// Each time the settings tab is selected, refills the setting combo boxes from the
		/// point-of-sale tables and then selects the saved values.
		/// </summary>
		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged bubbles up from the combo boxes inside the tab, so only events
			// raised by the TabControl itself reload the lists.
			if (e.Source is TabControl && setting_tab.IsSelected)
			{
				samba_user.Items.Clear();
				samba_app.Items.Clear();
				samba_department.Items.Clear();
				samba_department_pickup.Items.Clear();
				samba_entity.Items.Clear();
				samba_terminal.Items.Clear();
				samba_pickuptype.Items.Clear();
				samba_deliverytype.Items.Clear();
				samba_delivery.Items.Clear();
				samba_tip.Items.Clear();
				samba_payment.Items.Clear();

				samba_customernamemap.Items.Clear();

				// Each item is a KeyValuePair with the name as both key and value. These paths
				// display the key and use the value for SelectedValue.
				samba_user.DisplayMemberPath = "Key";
				samba_user.SelectedValuePath = "Value";
				samba_app.DisplayMemberPath = "Key";
				samba_app.SelectedValuePath = "Value";
				samba_department.DisplayMemberPath = "Key";
				samba_department.SelectedValuePath = "Value";
				samba_department_pickup.DisplayMemberPath = "Key";
				samba_department_pickup.SelectedValuePath = "Value";
				samba_entity.DisplayMemberPath = "Key";
				samba_entity.SelectedValuePath = "Value";
				samba_terminal.DisplayMemberPath = "Key";
				samba_terminal.SelectedValuePath = "Value";
				samba_pickuptype.DisplayMemberPath = "Key";
				samba_pickuptype.SelectedValuePath = "Value";
				samba_deliverytype.DisplayMemberPath = "Key";
				samba_deliverytype.SelectedValuePath = "Value";
				samba_tip.DisplayMemberPath = "Key";
				samba_tip.SelectedValuePath = "Value";
				samba_delivery.DisplayMemberPath = "Key";
				samba_delivery.SelectedValuePath = "Value";
				samba_payment.DisplayMemberPath = "Key";
				samba_payment.SelectedValuePath = "Value";

				// Reads Users, GraphqlClients, EntityTypes, Terminals, Departments, TicketTypes,
				// CalculationTypes and PaymentTypes in turn over one open connection, closing each
				// reader before the next command.
				string samba_connection_string = Application.Current.Properties["connection_string"].ToString();
				SqlConnection sambasettings = new SqlConnection(samba_connection_string);

				sambasettings.Open();

				SqlCommand command = new SqlCommand("select Name from Users", sambasettings);
				SqlDataReader reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_user.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from GraphqlClients", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_app.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from EntityTypes", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_entity.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from Terminals", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_terminal.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from Departments", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						// Departments fill both the delivery and the pickup lists. Ticket types
						// and calculation types below likewise fill two lists each.
						samba_department.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
						samba_department_pickup.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from TicketTypes", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_pickuptype.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
						samba_deliverytype.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from CalculationTypes", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_tip.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
						samba_delivery.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				command = new SqlCommand("select Name from PaymentTypes", sambasettings);
				reader = command.ExecuteReader();
				if (reader.HasRows)
				{
					while (reader.Read())
					{
						samba_payment.Items.Add(new KeyValuePair<string, string>(reader["Name"].ToString(), reader["Name"].ToString()));
					}
				}
				reader.Close();

				sambasettings.Close();

				// Fixed choices are set first. Each is then replaced by the saved selection
				// wherever that setting is non-empty.
				dilsecimi.Items.Clear();
				dilsecimi.Items.Add("English");
				dilsecimi.SelectedIndex = 0;

				debugmode.Items.Clear();
				debugmode.Items.Add("No Logging");
				debugmode.Items.Add("Logging");
				debugmode.SelectedIndex = 0;

				samba_customernamemap.Items.Clear();
				samba_customernamemap.Items.Add("Name + Phone");
				samba_customernamemap.Items.Add("Name");
				samba_customernamemap.Items.Add("Phone");
				samba_customernamemap.SelectedIndex = 0;

				if (Plugins.Properties.Settings.Default.name_mapping.ToString() != "") samba_customernamemap.SelectedValue = Plugins.Properties.Settings.Default.name_mapping.ToString();

				if (Plugins.Properties.Settings.Default.debugmode.ToString() != "") debugmode.SelectedValue = Plugins.Properties.Settings.Default.debugmode.ToString();
				if (Plugins.Properties.Settings.Default.kullanici.ToString() != "") samba_user.SelectedValue = Plugins.Properties.Settings.Default.kullanici.ToString();
				samba_ms.Text = Plugins.Properties.Settings.Default.mesaj_sunucu.ToString();
				samba_password.Text = Plugins.Properties.Settings.Default.sifre.ToString();
				if (Plugins.Properties.Settings.Default.app.ToString() != "") samba_app.SelectedValue = Plugins.Properties.Settings.Default.app.ToString();
				if (Plugins.Properties.Settings.Default.terminal.ToString() != "") samba_terminal.SelectedValue = Plugins.Properties.Settings.Default.terminal.ToString();
				if (Plugins.Properties.Settings.Default.departman.ToString() != "") samba_department.SelectedValue = Plugins.Properties.Settings.Default.departman.ToString();
				if (Plugins.Properties.Settings.Default.departman_pickup.ToString() != "") samba_department_pickup.SelectedValue = Plugins.Properties.Settings.Default.departman_pickup.ToString();
				if (Plugins.Properties.Settings.Default.varlik.ToString() != "") samba_entity.SelectedValue = Plugins.Properties.Settings.Default.varlik.ToString();
				if (Plugins.Properties.Settings.Default.delivery_type.ToString() != "") samba_deliverytype.SelectedValue = Plugins.Properties.Settings.Default.delivery_type.ToString();
				if (Plugins.Properties.Settings.Default.pickup_type.ToString() != "") samba_pickuptype.SelectedValue = Plugins.Properties.Settings.Default.pickup_type.ToString();
				if (Plugins.Properties.Settings.Default.tip.ToString() != "") samba_tip.SelectedValue = Plugins.Properties.Settings.Default.tip.ToString();
				if (Plugins.Properties.Settings.Default.delivery_fee.ToString() != "") samba_delivery.SelectedValue = Plugins.Properties.Settings.Default.delivery_fee.ToString();
				if (Plugins.Properties.Settings.Default.payment.ToString() != "") samba_payment.SelectedValue = Plugins.Properties.Settings.Default.payment.ToString();

				samba_delivery_state.Text = Plugins.Properties.Settings.Default.delivery_state.ToString();
				samba_in_delivery.Text = Plugins.Properties.Settings.Default.in_delivery.ToString();
				samba_delivered.Text = Plugins.Properties.Settings.Default.delivered.ToString();
				samba_delivery_time.Text = Plugins.Properties.Settings.Default.delivery_time.ToString();
				samba_default_portion.Text = Plugins.Properties.Settings.Default.default_portion.ToString();

				customername_field.Text = Plugins.Properties.Settings.Default.customername_field.ToString();
				companyname_field.Text = Plugins.Properties.Settings.Default.companyname_field.ToString();
				street_field.Text = Plugins.Properties.Settings.Default.street_field.ToString();
				postalcode_field.Text = Plugins.Properties.Settings.Default.postalcode_field.ToString();
				city_field.Text = Plugins.Properties.Settings.Default.city_field.ToString();
				extra_field.Text = Plugins.Properties.Settings.Default.extra_field.ToString();
				phone_field.Text = Plugins.Properties.Settings.Default.phone_field.ToString();

				order_method_tag_name_field.Text = Plugins.Properties.Settings.Default.order_method_tag_name.ToString();
				order_tag_pickup.Text = Plugins.Properties.Settings.Default.order_tag_pickup.ToString();
				order_tag_delivery.Text = Plugins.Properties.Settings.Default.order_tag_delivery.ToString();


			}
		}

		/// <summary>
		/// Keeps the inner element the same size as its container.
		/// </summary>
		private void tasiyici_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			temel.Width = tasiyici.Width;
			temel.Height = tasiyici.Height;
		}

		private void fetch_button_Click(object sender, RoutedEventArgs e)
		{
		}


		/// <summary>
		/// Logs in to the message server with the password grant and registers the pickup and
		/// delivery terminals again, updating access_token, terminal_id_pickup and
		/// terminal_id_delivery. The settings group border shows the result: green after a token,
		/// red otherwise. Any exception is logged in Logging mode and sets samba_baglanti to 0, but
		/// the timer keeps running.
		/// </summary>
		private void refreshtoken()
		{
			Console.WriteLine("RefreshToken");
			try
			{
			
			// The token endpoint uses samba_ms.Text, while the GraphQL calls read
			// Application.Current.Properties["mesaj_sunucu"]. sonkontrol sets both from the same
			// setting.
			string sbmesajsunucu = samba_ms.Text + "/Token";


			var postData = new System.Collections.Specialized.NameValueCollection();
			postData.Add("grant_type", "password");
			postData.Add("username", samba_user.Text);
			postData.Add("password", samba_password.Text);
			postData.Add("client_id", samba_app.Text);
			postData.Add("client_secret", "");

			var client = new WebClient();

			Byte[] response = client.UploadValues(sbmesajsunucu, postData);
			string result = System.Text.Encoding.ASCII.GetString(response);
			JObject json = JObject.Parse(result);
			// A response without access_token throws here, and the catch handles it.
			access_token = json.GetValue("access_token").ToString();
			// An empty token turns the border red but leaves samba_baglanti unchanged.
			if (access_token != "")
			{
				samba_baglanti = 1;
				samba_setting_group.BorderBrush = Brushes.Green;



				// registerTerminal takes a user, ticket type, terminal and department, and returns
				// a terminal id. The pickup registration uses the pickup ticket type and
				// department.
				WebClient client_pickup = new WebClient();
				client_pickup.Encoding = System.Text.Encoding.UTF8;
				var values_pickup = new Dictionary<string, string>
									{
										{ "query", "mutation {registerTerminal(user:\"" + samba_user.Text + "\",ticketType:\"" + samba_pickuptype.Text + "\",terminal:\"" + samba_terminal.Text + "\",department:\"" + samba_department_pickup.Text + "\")}"},
									};
				client_pickup.Headers.Add("Authorization", "Bearer " + access_token);
				client_pickup.Headers[HttpRequestHeader.ContentType] = "application/json";
				var sonuc_pickup = client_pickup.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values_pickup));
				JObject json_pickup = JObject.Parse(sonuc_pickup);
				dynamic data_pickup = json_pickup["data"];
				dynamic ticket_pickup = data_pickup["registerTerminal"];
				terminal_id_pickup = ticket_pickup.ToString();

				////////////////////// delivery

				WebClient client_delivery = new WebClient();
				client_delivery.Encoding = System.Text.Encoding.UTF8;
				var values_delivery = new Dictionary<string, string>
									{
										{ "query", "mutation {registerTerminal(user:\"" + samba_user.Text + "\",ticketType:\"" + samba_deliverytype.Text + "\",terminal:\"" + samba_terminal.Text + "\",department:\"" + samba_department.Text + "\")}"},
									};
				client_delivery.Headers.Add("Authorization", "Bearer " + access_token);
				client_delivery.Headers[HttpRequestHeader.ContentType] = "application/json";
				var sonuc_delivery = client_delivery.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values_delivery));
				JObject json_delivery = JObject.Parse(sonuc_delivery);
				dynamic data_delivery = json_delivery["data"];
				dynamic ticket_delivery = data_delivery["registerTerminal"];
				terminal_id_delivery = ticket_delivery.ToString();

			}
			else
			{
				samba_setting_group.BorderBrush = Brushes.Red;
			}

				Telemetry.TrackEvent("Token Refresh");
			
			}
			catch (Exception ex)
			{
				samba_setting_group.BorderBrush = Brushes.Red;
				samba_baglanti = 0;
				db_controls db_controls = new db_controls();
				if (debugmode.Text == "Logging")
					db_controls.logging("Refresh Token Problem: " + ex.Message);
			}
		}
		/// <summary>
		/// Applies the saved settings. It sets the message server address in
		/// Application.Current.Properties, copies every setting into its control, logs in and
		/// registers terminals as refreshtoken does, and checks the four platform settings. It
		/// starts the timer only when both sides are ready. Only WebException is caught around the
		/// login; other exceptions from it reach the caller.
		/// </summary>
		private void sonkontrol()
		{
			// The GraphQL address is stored before the login, because the terminal registration
			// below and every later GraphQL call read it from there.
			Application.Current.Properties["mesaj_sunucu"] = Plugins.Properties.Settings.Default.mesaj_sunucu.ToString();
			samba_ms.Text = Plugins.Properties.Settings.Default.mesaj_sunucu.ToString();
			samba_user.Text = Plugins.Properties.Settings.Default.kullanici.ToString();
			samba_password.Text = Plugins.Properties.Settings.Default.sifre.ToString();
			samba_app.Text = Plugins.Properties.Settings.Default.app.ToString();
			samba_terminal.Text = Plugins.Properties.Settings.Default.terminal.ToString();
			samba_department.Text = Plugins.Properties.Settings.Default.departman.ToString();
			samba_department_pickup.Text = Plugins.Properties.Settings.Default.departman_pickup.ToString();
			samba_entity.Text = Plugins.Properties.Settings.Default.varlik.ToString();
			samba_pickuptype.Text = Plugins.Properties.Settings.Default.pickup_type.ToString();
			samba_deliverytype.Text = Plugins.Properties.Settings.Default.delivery_type.ToString();
			samba_tip.Text = Plugins.Properties.Settings.Default.tip.ToString();
			samba_delivery.Text = Plugins.Properties.Settings.Default.delivery_fee.ToString();
			debugmode.Text = Plugins.Properties.Settings.Default.debugmode.ToString();
			samba_payment.Text = Plugins.Properties.Settings.Default.payment.ToString();

			takeaway_apikey.Text = Plugins.Properties.Settings.Default.api_key.ToString();
			takeaway_username.Text = Plugins.Properties.Settings.Default.user_name.ToString();
			takeaway_password.Text = Plugins.Properties.Settings.Default.password.ToString();
			takeaway_restid.Text = Plugins.Properties.Settings.Default.rest_id.ToString();

			samba_delivery_state.Text = Plugins.Properties.Settings.Default.delivery_state.ToString();
			samba_in_delivery.Text = Plugins.Properties.Settings.Default.in_delivery.ToString();
			samba_delivered.Text = Plugins.Properties.Settings.Default.delivered.ToString();
			samba_delivery_time.Text = Plugins.Properties.Settings.Default.delivery_time.ToString();

			samba_customernamemap.Text = Plugins.Properties.Settings.Default.name_mapping.ToString();
			samba_default_portion.Text = Plugins.Properties.Settings.Default.default_portion.ToString();

			customername_field.Text = Plugins.Properties.Settings.Default.customername_field.ToString();
			companyname_field.Text = Plugins.Properties.Settings.Default.companyname_field.ToString();
			street_field.Text = Plugins.Properties.Settings.Default.street_field.ToString();
			postalcode_field.Text = Plugins.Properties.Settings.Default.postalcode_field.ToString();
			city_field.Text = Plugins.Properties.Settings.Default.city_field.ToString();
			extra_field.Text = Plugins.Properties.Settings.Default.extra_field.ToString();
			phone_field.Text = Plugins.Properties.Settings.Default.phone_field.ToString();

			order_method_tag_name_field.Text = Plugins.Properties.Settings.Default.order_method_tag_name.ToString();
			order_tag_pickup.Text = Plugins.Properties.Settings.Default.order_tag_pickup.ToString();
			order_tag_delivery.Text = Plugins.Properties.Settings.Default.order_tag_delivery.ToString();
			
				try
				{
				
				string sbmesajsunucu = samba_ms.Text + "/Token";
				var postData = new System.Collections.Specialized.NameValueCollection();
				postData.Add("grant_type", "password");
				postData.Add("username", samba_user.Text);
				postData.Add("password", samba_password.Text);
				postData.Add("client_id", samba_app.Text);
				postData.Add("client_secret", "");

				var client = new WebClient();

				Byte[] response = client.UploadValues(sbmesajsunucu, postData);
				string result = System.Text.Encoding.ASCII.GetString(response);
				JObject json = JObject.Parse(result);
				access_token = json.GetValue("access_token").ToString();
				if (access_token != "")
				{
					samba_baglanti = 1;
					samba_setting_group.BorderBrush = Brushes.Green;

					#region pickup delivery

					WebClient client_pickup = new WebClient();
					client_pickup.Encoding = System.Text.Encoding.UTF8;
					var values_pickup = new Dictionary<string, string>
										{
											{ "query", "mutation {registerTerminal(user:\"" + samba_user.Text + "\",ticketType:\"" + samba_pickuptype.Text + "\",terminal:\"" + samba_terminal.Text + "\",department:\"" + samba_department_pickup.Text + "\")}"},
										};
					client_pickup.Headers.Add("Authorization", "Bearer " + access_token);
					client_pickup.Headers[HttpRequestHeader.ContentType] = "application/json";
					var sonuc_pickup = client_pickup.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values_pickup));
					JObject json_pickup = JObject.Parse(sonuc_pickup);
					dynamic data_pickup = json_pickup["data"];
					dynamic ticket_pickup = data_pickup["registerTerminal"];
					terminal_id_pickup = ticket_pickup.ToString();

					////////////////////// delivery

					WebClient client_delivery = new WebClient();
					client_delivery.Encoding = System.Text.Encoding.UTF8;
					var values_delivery = new Dictionary<string, string>
										{
											{ "query", "mutation {registerTerminal(user:\"" + samba_user.Text + "\",ticketType:\"" + samba_deliverytype.Text + "\",terminal:\"" + samba_terminal.Text + "\",department:\"" + samba_department.Text + "\")}"},
										};
					client_delivery.Headers.Add("Authorization", "Bearer " + access_token);
					client_delivery.Headers[HttpRequestHeader.ContentType] = "application/json";
					var sonuc_delivery = client_delivery.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values_delivery));
					JObject json_delivery = JObject.Parse(sonuc_delivery);
					dynamic data_delivery = json_delivery["data"];
					dynamic ticket_delivery = data_delivery["registerTerminal"];
					terminal_id_delivery = ticket_delivery.ToString();

					#endregion

				}
				else
				{
					samba_setting_group.BorderBrush = Brushes.Red;
				}
			}
			catch (WebException ex)
			{
				// When the server sent an error body, that body is shown in a message box.
				string a = ex.Message;
				if (ex.Response != null)
				{
					using (var response = new StreamReader(ex.Response.GetResponseStream()))
					{
						a = response.ReadToEnd();
						Console.WriteLine(a);
						MessageBox.Show("Takeaway Plugin Error: " + a);
					}
				}
				samba_setting_group.BorderBrush = Brushes.Red;
				samba_baglanti = 0;
			}
			// The platform side counts as set up when the API key, user name, password and
			// restaurant id are all non-empty.
			if (takeaway_apikey.Text != "" && takeaway_username.Text != ""
				 && takeaway_password.Text != "" && takeaway_restid.Text != "")
			{
				order_setting_group.BorderBrush = Brushes.Green;
				takeaway_app = 1;

			}
			else
			{
				order_setting_group.BorderBrush = Brushes.Red;
				takeaway_app = 0;
			}
			try
			{
				if (takeaway_username.Text != "" && takeaway_password.Text != "")
				{
					db_controls db_controls = new db_controls();
					db_controls.dbuygunmu();
				}

				// Both flags must be 1. timer_calistir stops any timer started by an earlier call,
				// so saving settings again does not add a second poll.
				if ((samba_baglanti + takeaway_app) > 1)
					timer_calistir();
			}
			catch (Exception e)
			{
				MessageBox.Show("Takeaway Plugin Error: " + e.Message);
			}
		}
		private void tasiyici_Initialized(object sender, EventArgs e)
		{
			sonkontrol();
		}
		/// <summary>
		/// Saves every control value to the settings, then calls sonkontrol, which logs in again
		/// and restarts the timer with the new values.
		/// </summary>
		private void kaydet_button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				#region setting_sets
				Plugins.Properties.Settings.Default.mesaj_sunucu = samba_ms.Text;
				Plugins.Properties.Settings.Default.kullanici = samba_user.Text;
				Plugins.Properties.Settings.Default.sifre = samba_password.Text;
				Plugins.Properties.Settings.Default.app = samba_app.Text;
				Plugins.Properties.Settings.Default.terminal = samba_terminal.Text;
				Plugins.Properties.Settings.Default.departman = samba_department.Text;
				Plugins.Properties.Settings.Default.departman_pickup = samba_department_pickup.Text;
				Plugins.Properties.Settings.Default.varlik = samba_entity.Text;
				Plugins.Properties.Settings.Default.pickup_type = samba_pickuptype.Text;
				Plugins.Properties.Settings.Default.delivery_type = samba_deliverytype.Text;

				Plugins.Properties.Settings.Default.delivery_state = samba_delivery_state.Text;
				Plugins.Properties.Settings.Default.in_delivery = samba_in_delivery.Text;
				Plugins.Properties.Settings.Default.delivered = samba_delivered.Text;
				Plugins.Properties.Settings.Default.delivery_time = samba_delivery_time.Text;

				Plugins.Properties.Settings.Default.api_key = takeaway_apikey.Text;
				Plugins.Properties.Settings.Default.user_name = takeaway_username.Text;
				Plugins.Properties.Settings.Default.password = takeaway_password.Text;
				Plugins.Properties.Settings.Default.rest_id = takeaway_restid.Text;

				Plugins.Properties.Settings.Default.debugmode = debugmode.Text;
				Plugins.Properties.Settings.Default.tip = samba_tip.Text;
				Plugins.Properties.Settings.Default.delivery_fee = samba_delivery.Text;
				Plugins.Properties.Settings.Default.payment = samba_payment.Text;
				Plugins.Properties.Settings.Default.name_mapping = samba_customernamemap.Text;
				Plugins.Properties.Settings.Default.default_portion = samba_default_portion.Text;

				Plugins.Properties.Settings.Default.customername_field= customername_field.Text;
				Plugins.Properties.Settings.Default.companyname_field= companyname_field.Text;
				Plugins.Properties.Settings.Default.street_field =street_field.Text;
				Plugins.Properties.Settings.Default.postalcode_field = postalcode_field.Text;
				Plugins.Properties.Settings.Default.city_field = city_field.Text;
				Plugins.Properties.Settings.Default.extra_field = extra_field.Text;
				Plugins.Properties.Settings.Default.phone_field = phone_field.Text;

				Plugins.Properties.Settings.Default.order_method_tag_name = order_method_tag_name_field.Text;
				Plugins.Properties.Settings.Default.order_tag_pickup = order_tag_pickup.Text;
				Plugins.Properties.Settings.Default.order_tag_delivery = order_tag_delivery.Text;

				Plugins.Properties.Settings.Default.Save();

				// sonkontrol reads the settings just saved, so the new values reach the controls
				// and the login at once.
				sonkontrol();
				MessageBox.Show("Settings Saved !");

				#endregion
			}
			catch (Exception ex)
			{
				MessageBox.Show("Takeaway Plugin Error: " + ex.Message);
			}

		}

		#endregion

		#region orders mysql
		/// <summary>
		/// Inserts one order row and returns the id SQL Server generated for it through OUTPUT
		/// INSERTED.id, or 0 when anything fails. Null strings are stored as DBNull, and the
		/// exception is logged only in Logging mode.
		/// </summary>
		public int orderekle(string order_id, string restaurantId, string orderKey, string publicReference, string platform, string orderDate, string orderType, string requestedDeliveryTime, string courier, decimal deliveryCosts, decimal totalPrice, decimal totalDiscount, string isPaid, string paymentMethod, string customer_name, string customer_companyName, string customer_phoneNumber, string customer_street, string customer_streetNumber, string customer_postalCode, string customer_city, string customer_extraAddressInfo, string paysWith, string remark)
		{
			int returndeger = 0;
			string sambadb_connection_string = Application.Current.Properties["connection_string"].ToString();
			string sambadb_cmdText = "INSERT INTO in_takeaway_orders(order_id,restaurantId,orderKey,publicReference,platform,orderDate,orderType,requestedDeliveryTime,courier ,deliveryCosts,totalPrice,totalDiscount,isPaid,paymentMethod,customer_name,customer_companyName,customer_phoneNumber,customer_street,customer_streetNumber,customer_postalCode,customer_city,customer_extraAddressInfo,paysWith,remark) OUTPUT INSERTED.id values(@order_id,@restaurantId,@orderKey,@publicReference,@platform,@orderDate,@orderType,@requestedDeliveryTime,@courier ,@deliveryCosts,@totalPrice,@totalDiscount,@isPaid,@paymentMethod,@customer_name,@customer_companyName,@customer_phoneNumber,@customer_street,@customer_streetNumber,@customer_postalCode,@customer_city,@customer_extraAddressInfo,@paysWith,@remark)";

			using (SqlConnection conn = new SqlConnection(sambadb_connection_string))
			{
				try
				{
					conn.Open();

					using (SqlCommand comm = new SqlCommand(sambadb_cmdText, conn))
					{
						comm.Parameters.AddWithValue("order_id", (object)order_id ?? DBNull.Value);
						comm.Parameters.AddWithValue("restaurantId", (object)restaurantId ?? DBNull.Value);
						comm.Parameters.AddWithValue("orderKey", (object)orderKey ?? DBNull.Value);
						comm.Parameters.AddWithValue("publicReference", (object)publicReference ?? DBNull.Value);
						comm.Parameters.AddWithValue("platform", (object)platform ?? DBNull.Value);
						comm.Parameters.AddWithValue("orderDate", (object)orderDate ?? DBNull.Value);
						comm.Parameters.AddWithValue("orderType", (object)orderType ?? DBNull.Value);
						comm.Parameters.AddWithValue("requestedDeliveryTime", (object)requestedDeliveryTime ?? DBNull.Value);
						comm.Parameters.AddWithValue("courier", (object)courier ?? DBNull.Value);
						comm.Parameters.AddWithValue("deliveryCosts", deliveryCosts);
						comm.Parameters.AddWithValue("totalPrice", totalPrice);
						comm.Parameters.AddWithValue("totalDiscount", totalDiscount);
						comm.Parameters.AddWithValue("isPaid", (object)isPaid ?? DBNull.Value);
						comm.Parameters.AddWithValue("paysWith", (object)paysWith ?? DBNull.Value);
						comm.Parameters.AddWithValue("remark", (object)remark ?? DBNull.Value);
						comm.Parameters.AddWithValue("paymentMethod", (object)paymentMethod ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_name", (object)customer_name ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_companyName", (object)customer_companyName ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_phoneNumber", (object)customer_phoneNumber ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_street", (object)customer_street ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_streetNumber", (object)customer_streetNumber ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_postalCode", (object)customer_postalCode ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_city", (object)customer_city ?? DBNull.Value);
						comm.Parameters.AddWithValue("customer_extraAddressInfo", (object)customer_extraAddressInfo ?? DBNull.Value);
						// The cast expects an int id column. Any other type throws, and the method
						// returns 0.
						returndeger = (int)comm.ExecuteScalar();
					}

					conn.Close();
				}
				catch (Exception exk)
				{
					db_controls db_controls = new db_controls();
					conn.Close();
					if (debugmode.Text == "Logging")
						db_controls.logging(exk.Message);
				}
			}
			return returndeger;
		}

		#endregion

		#region Agents

		/// <summary>
		/// Imports a menu from the JSON text donus into SambaPOS and the local product table on a
		/// background task. Each item becomes a product in its category, with one default portion
		/// when it has no sizes and otherwise one portion per size. Inside the task, access_token
		/// names this parameter, not the field that refreshtoken has just renewed.
		/// </summary>
		public void Takeawaytodb(string donus, string access_token)
		{
			refreshtoken();
			db_controls db_controls = new db_controls();
			if (debugmode.Text == "Logging")
				db_controls.logging("Fetch Menu: " + donus);

			Telemetry.TrackEvent("Fetch Menu");

			// The menu import runs off the UI thread, so the debug mode is read here. The
			// continuation saves the settings back on the UI context.
			string debug = debugmode.Text;
			Task taskA = Task.Factory.StartNew(() =>
			{
				// dbbosalt runs first, before any product is added.
				db_controls.dbbosalt();
				JObject json = JObject.Parse(donus);
				dynamic catlist = json["categories"];
				foreach (JObject content in catlist)
				{
					String catname = content.GetValue("name").ToString();
					dynamic items_all = content.GetValue("items");
					foreach (JObject content2 in items_all)
					{
						// Item objects with no properties are skipped.
						if (content2.Count > 0)
						{
							int item_id = Convert.ToInt32(content2.GetValue("id"));
							String item_name = content2.GetValue("name").ToString();
							String price = content2.GetValue("price").ToString();
							price = price.Replace(",", ".");
							dynamic sizes = content2.GetValue("sizes");
							try
							{
								string sambaurunkontrol = "";

								if (sambaurunkontrol == "")
								{
									// Errors for one item are written to the console and, in
									// Logging mode, to the log. The loop then continues with the
									// next item.
									if (sizes.Count == 0)
									{
										#region add_new_products
										WebClient client1 = new WebClient();
										var values = new Dictionary<string, string>
										{
											{ "query", "mutation m {addProduct (name:\"" + GraphQLText(item_name) + "\",groupCode:\"" + GraphQLText(catname) + "\",portions:[{name:\"" + default_portion + "\",price:" + GraphQLNumber(price) + ",multiplier: 1}]){id,portions{id}}}"},
										};
										client1.Headers.Add("Authorization", "Bearer " + access_token);
										client1.Headers[HttpRequestHeader.ContentType] = "application/json";
										var urun = client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
										JObject json_tiket1 = JObject.Parse(urun);
										dynamic data_tiket1 = json_tiket1["data"]["addProduct"];
										int product_id = data_tiket1.GetValue("id");
										// urunekle receives the platform item id, the id returned
										// by addProduct, the name and the base price.
										db_controls.urunekle(item_id, product_id, item_name, price);
										db_controls.postrefresh(access_token);
										#endregion
									}
									else
									{
										#region add_new_products
										string portions = "";
										int portionsay = 0;
										foreach (JObject content3 in sizes)
										{

											string size_name = content3.GetValue("name").ToString();
											// A size's price is added to the item's base price:
											// base "5.00" and size "1.50" give 6.50. The size
											// price is converted with the current culture and the
											// base with the invariant culture, and the comma in
											// the sum is turned into a dot.
											String fiyat = (Convert.ToDecimal(content3.GetValue("price").ToString()) + Convert.ToDecimal(price, CultureInfo.InvariantCulture)).ToString();
											fiyat = fiyat.Replace(",", ".");
											// The first portion has no leading comma, so the list
											// reads {…},{…}.
											if (portionsay == 0)
											{
												portions = portions + "{name:\"" + GraphQLText(size_name) + "\",price:" + fiyat + ",multiplier: 1}";
											}
											else
											{
												portions = portions + ",{name:\"" + GraphQLText(size_name) + "\",price:" + fiyat + ",multiplier: 1}";
											}
											portionsay++;
										}
										WebClient client1 = new WebClient();
										var values = new Dictionary<string, string>
											{
												{ "query", "mutation m {addProduct (name:\"" + GraphQLText(item_name) + "\",groupCode:\"" + GraphQLText(catname) + "\",portions:[" + portions + "]){id,portions{id}}}"},
											};
										client1.Headers.Add("Authorization", "Bearer " + access_token);
										client1.Headers[HttpRequestHeader.ContentType] = "application/json";
										var urun = client1.UploadString(Application.Current.Properties["mesaj_sunucu"].ToString() + "/api/graphql", JsonConvert.SerializeObject(values));
										JObject json_tiket1 = JObject.Parse(urun);
										dynamic data_tiket1 = json_tiket1["data"]["addProduct"];
										int product_id = data_tiket1.GetValue("id");
										db_controls.urunekle(item_id, product_id, item_name, price);
										db_controls.postrefresh(access_token);
										#endregion

									}
								}
								else
								{

									int product_id = Convert.ToInt32(sambaurunkontrol);
									db_controls.urunekle(item_id, product_id, item_name, price);

								}
							}
							catch (Exception ex)
							{
								Console.WriteLine("->" + ex.Message);
								if (debug == "Logging")
									db_controls.logging("Error While Fetching Menu: " + ex.Message);
							}
						}
					}
				}
				
			}).ContinueWith(task =>
			{
				// Runs on the synchronization context captured when Takeawaytodb was called, so
				// the method must be called from the UI thread. It runs whether or not the import
				// task failed.
				Plugins.Properties.Settings.Default.Save();
			}, TaskScheduler.FromCurrentSynchronizationContext());
		}




		#endregion

	}
}
