using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using SqlKata;
using SqlKata.Compilers;

namespace Bravibex.Data
{  
	/// <summary>
	/// Class for connecting to MS SQL data base
	/// </summary>
	public class SqlDataBase
	{
		private SqlConnectionStringBuilder sqlStringBuilder;

		/// <summary>
		/// Integrated Security means the connection runs under the current Windows account; no user
		/// or password is stored.
		/// </summary>
		public SqlDataBase(string server, string database, int connectionTimeout = 10)
		{
			sqlStringBuilder = new SqlConnectionStringBuilder();
			sqlStringBuilder.DataSource = server;
			sqlStringBuilder.IntegratedSecurity = true;
			sqlStringBuilder.InitialCatalog = database;
			sqlStringBuilder.ConnectTimeout = connectionTimeout;
		}

		private string ConnectionString
		{
			get
			{
				return sqlStringBuilder.ConnectionString;
			}
		}

		/// <summary>
		/// Checks if the database is reachable
		/// </summary>
		public bool IsAvailable
		{
			get
			{
				try
				{
					// Opens and closes a real connection on every read, so each check can block up
					// to the connect timeout.
					using (SqlConnection sqlDataBaseConnection = new SqlConnection(ConnectionString)) { sqlDataBaseConnection.Open(); return true; }	
				}
				catch { return false; }
			}
		}
		
		#region Free Methods
		/// <summary>
		/// Creates a SQL command in Sql-Server syntax from a SQLQuery
		/// </summary>
		/// <param name="sqlQuery">SQLQuery instance</param>
		/// <param name="sqlDataBaseConnection">SqlConnection to the database</param>
		/// <returns>The created SqlCommand</returns>
		private SqlCommand GetSqlCommand(SqlKata.Query sqlQuery, SqlConnection sqlDataBaseConnection)
		{
			// Values are sent as named parameters rather than inlined, and null values become
			// DBNull so SqlClient accepts them.
			Compiler sqlCompiler = new SqlServerCompiler();
			SqlResult compiledQuery = sqlCompiler.Compile(sqlQuery);
			SqlCommand sqlCommand = new SqlCommand(compiledQuery.Sql, sqlDataBaseConnection);
			foreach (KeyValuePair<string, object> binding in compiledQuery.NamedBindings)
				sqlCommand.Parameters.AddWithValue(binding.Key, binding.Value ?? DBNull.Value);
			return sqlCommand;
		}	
		
		/// <summary>
		/// Reads the table's columns from a SqlDataReader
		/// </summary>
		/// <param name="sqlDataReader">SqlDataReader which will be searched for columns</param>
		/// <returns>Returns the columns with type </returns>
		private List<KeyValuePair<string, Type>> GetTableColumns(SqlDataReader sqlDataReader)
		{
			List<KeyValuePair<string, Type>> tableColumns = new List<KeyValuePair<string, Type>>();
			// Columns are recorded in reader order; later code uses the list index as the column
			// ordinal, so the order must match the reader.
			for (int i = 0; i < sqlDataReader.FieldCount; i++)
			{
				tableColumns.Add(new KeyValuePair<string, Type>(sqlDataReader.GetName(i), sqlDataReader.GetFieldType(i)));
			}
			return tableColumns;
		}

		/// <summary>
		/// Reads the data from a column-specified SqlDataReader
		/// </summary>
		/// <param name="sqlDataReader">SqlDataReader instance with column definitions</param>
		/// <returns>List of Data instances</returns>
		private List<List<Data>> GetDataList(SqlDataReader sqlDataReader)
		{
			List<KeyValuePair<string, Type>> tableColumns = GetTableColumns(sqlDataReader);
			List<List<Data>> dataListList = new List<List<Data>>();
			while (sqlDataReader.Read())
			{
				List<Data> dataList = new List<Data>();
				// The list index is the column ordinal; two columns of the same name and type, as
				// from a join, keep their own values.
				for (int ordinal = 0; ordinal < tableColumns.Count; ordinal++)
				{
					KeyValuePair<string, Type> column = tableColumns[ordinal];
					// NULL columns are left out of the row's list, so the matching field keeps its
					// default value when mapped to a class.
					if (!sqlDataReader.IsDBNull(ordinal))
						dataList.Add(new Data(column.Key, column.Value, sqlDataReader.GetValue(ordinal)));
				}
				dataListList.Add(dataList);
			}
			return dataListList;
		}

		/// <summary>
		/// Writes data into a column-specified DataRow
		/// </summary>
		/// <param name="dataRow">DataRow in which data are written</param>
		/// <param name="data">Data instance that contains table name and value</param>
		/// <param name="tableColumns">Column definitions</param>
		private void EditDataRow(DataRow dataRow, object data, List<KeyValuePair<string, Type>> tableColumns)
		{
			dataRow.BeginEdit();
			foreach (System.Reflection.FieldInfo field in data.GetType().GetFields())
			{
				foreach (KeyValuePair<string, Type> column in tableColumns)
				{
					// A column named "ID" is never written, leaving it to the database.
					if (column.Key != "ID")
					{
						// A field matches a column by its Description attribute when present,
						// otherwise by its exact field name; only public fields are used, not
						// properties.
						if ((field.GetCustomAttribute<DescriptionAttribute>() != null && field.GetCustomAttribute<DescriptionAttribute>().Description == column.Key) || (field.GetCustomAttribute<DescriptionAttribute>() == null && column.Key == field.Name))
						{
							System.Reflection.FieldInfo fieldInfo = data.GetType().GetField(field.Name, System.Reflection.BindingFlags.Instance |
							System.Reflection.BindingFlags.Public);
							if (column.Value == typeof(DateTime))
							{
								// A DateTime field equal to DateTime.MinValue, or whose text fails
								// to parse, is stored as NULL.
								DateTime.TryParse(fieldInfo.GetValue(data).ToString(), out DateTime dateTime);
								if (dateTime == DateTime.MinValue)
								{
									dataRow[tableColumns.IndexOf(column)] = DBNull.Value;
									break;
								}
								else
								{
									dataRow[tableColumns.IndexOf(column)] = fieldInfo.GetValue(data);
									break;
								}
							}
							else
							{
								dataRow[tableColumns.IndexOf(column)] = fieldInfo.GetValue(data);
								break;
							}
						}
					}
				}
			}
			dataRow.EndEdit();
		}

		/// <summary>
		/// Writes data into a sql data base
		/// </summary>
		/// <param name="data">Data instance that contains the data to be writthen</param>
		/// <param name="sqlDataAdapter">SQLDataAdapter instance</param>
		/// <returns>True if the data was written successfully, other False</returns>
		private bool WriteData(object data, SqlDataAdapter sqlDataAdapter)
		{
			try
			{
				DataSet dataSet = new DataSet();
				// Fill loads the rows the query selects; FillSchema adds key information so the
				// command builder can generate UPDATE and INSERT statements.
				sqlDataAdapter.Fill(dataSet);
				sqlDataAdapter.FillSchema(dataSet, SchemaType.Source);
				SqlCommandBuilder commandBuilder = new SqlCommandBuilder(sqlDataAdapter);
				// The select runs again only to learn the column layout and whether any row
				// exists; when one does, the first filled row is the one edited.
				using (SqlDataReader sqlDataReader = sqlDataAdapter.SelectCommand.ExecuteReader())
				{
					List<KeyValuePair<string, Type>> tableColumns = GetTableColumns(sqlDataReader);
					if (sqlDataReader.Read())
					{
						DataRow dataRow = dataSet.Tables[0].Rows[0];
						EditDataRow(dataRow, data, tableColumns);
					}
					else
					{
						// If the query returns no row, a new row is added, so the write acts as an
						// upsert on the first match.
						DataRow dataRow = dataSet.Tables[0].NewRow();
						EditDataRow(dataRow, data, tableColumns);
						dataSet.Tables[0].Rows.Add(dataRow);
					}
				}
				// The adapter picks UPDATE or INSERT from the row state; any error, including a
				// missing key, ends as a false return.
				sqlDataAdapter.Update(dataSet);
				return true;
			}
			catch { return false; }
		}

		private List<T> DataToClass<T>(List<List<Data>> dataListList)
		{
			List<T> response = new List<T>();
			foreach (List<Data> dataList in dataListList)
			{
				// T must have a public parameterless constructor, or this throws.
				T responseElement = (T)typeof(T).GetConstructor(new Type[] { }).Invoke(new object[] { });
				foreach (System.Reflection.FieldInfo field in responseElement.GetType().GetFields())
				{
					foreach (Data data in dataList)
					{
						if ((field.GetCustomAttribute<DescriptionAttribute>() != null && field.GetCustomAttribute<DescriptionAttribute>().Description == data.Head) || (field.GetCustomAttribute<DescriptionAttribute>() == null && data.Head == field.Name))
						{
							// A value is assigned only when the field type equals the column's CLR
							// type exactly; for example an int field facing a bigint (long) column
							// stays unset.
							if (field.FieldType == data.Type)
							{
								field.SetValue(responseElement, data.Value);
								break;
							}
							else
								break;
						}
					}
				}
				response.Add(responseElement);
			}
			return response;
		}

		/// <summary>
		/// Gets a list of all databases on the mssql server
		/// </summary>
		/// <returns>List of database names</returns>
		private static List<string> GetDataBaseList(string connectionString)
		{
			try
			{
				List<string> dataBaseList = new List<string>();
				using (SqlConnection sqlDataBaseConnection = new SqlConnection(connectionString))
				{
					sqlDataBaseConnection.Open();
					DataTable dataTable = sqlDataBaseConnection.GetSchema("Databases");
					// Reads the "database_name" column of the SqlClient "Databases" schema
					// collection.
					foreach (DataRow dataRow in dataTable.Rows) { dataBaseList.Add(dataRow.Field<string>("database_name")); }
				}
				return dataBaseList;
			}
			catch (Exception e)
			{
				// The rethrow keeps only the message and drops the original exception type and
				// stack trace.
				throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Gets a list of all tables of the current mssql database
		/// </summary>
		/// <returns>List of table names</returns>
		private static List<string> GetTabelList(string connectionString)
		{
			try
			{
				List<string> tableList = new List<string>();
				using (SqlConnection sqlDataBaseConnection = new SqlConnection(connectionString))

				{
					sqlDataBaseConnection.Open();
					DataTable dataTable = sqlDataBaseConnection.GetSchema("Tables");
					// The SqlClient "Tables" schema collection gives the name in "table_name",
					// without the schema name.
					foreach (DataRow dataRow in dataTable.Rows) { tableList.Add(dataRow.Field<string>("table_name")); }
				}
				return tableList;
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}
		#endregion

		#region SqlDataBase Object
		public class Data
		{
			/// <summary>
			/// Database column header
			/// </summary>
			public string Head { get; }

			/// <summary>
			/// Datatype of the database value
			/// </summary>
			public Type Type { get; }

			/// <summary>
			/// Value of the database
			/// </summary>
			public object Value { get; }

			/// <summary>
			/// Creates an instance of Data
			/// </summary>
			/// <param name="head">Database column header</param>
			/// <param name="type">Datatype of the database value</param>
			/// <param name="value">Value of the database</param>

			public Data(string head, Type type, object value)
			{
				this.Head = head;
				this.Type = type;
				this.Value = value;
			}

		}
		#endregion

		#region Main Methods
		/// <summary>
		/// Writes data in the table that is defined in the sql query
		/// </summary>
		/// <param name="data">Data instance that contains the data to be writtten</param>
		/// <param name="sqlQuery">Query for the data to be written</param>
		/// <returns>True if the data was written successfully, other False</returns>
		public bool WriteData(object data, SqlKata.Query sqlQuery)
		{
			try
			{
				// Each call opens its own connection and disposes it on return, so no connection
				// is shared between calls.
				using (SqlConnection sqlDataBaseConnection = new SqlConnection(ConnectionString))
				{
					sqlDataBaseConnection.Open();
					SqlCommand sqlCommand = GetSqlCommand(sqlQuery, sqlDataBaseConnection);
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter())
					{
						sqlDataAdapter.SelectCommand = sqlCommand;
						return WriteData(data, sqlDataAdapter);
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Read data corresponing to the sql query and convert it into list of T
		/// </summary>
		/// <typeparam name="T">Class instance that data has to put converted in</typeparam>
		/// <param name="sqlQuery">Query for the data to be read</param>
		/// <returns>List of data that has converted to List of T</returns>
		public List<T> GetDataList<T>(Query sqlQuery)
		{
			try
			{
				using (SqlConnection sqlDataBaseConnection = new SqlConnection(ConnectionString))
				{
					sqlDataBaseConnection.Open();
					SqlCommand sqlCommand = GetSqlCommand(sqlQuery, sqlDataBaseConnection);
					using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
					{
						// Rows are read fully into memory before the reader and connection are
						// closed.
						return DataToClass<T>(GetDataList(sqlDataReader));
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Reads the config dataset
		/// </summary>
		/// <param name="sqlQuery">Query for the config dataset</param>
		/// <returns>The config dataset as List of List of Data</returns>
		public List<List<Data>> GetDataList(SqlKata.Query sqlQuery)
		{
			try
			{
				using (SqlConnection sqlDataBaseConnection = new SqlConnection(ConnectionString))
				{
					sqlDataBaseConnection.Open();
					SqlCommand sqlCommand = GetSqlCommand(sqlQuery, sqlDataBaseConnection);
					using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
					{
						return GetDataList(sqlDataReader);
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
		}

		/// <summary>
		/// Gets a list of all databases on the mssql server
		/// </summary>
		/// <returns>List of database names</returns>
		public List<string> GetDataBaseList()
		{
			// The connection string leaves out the initial catalog so the listing runs against the
			// server's default database.
			return GetDataBaseList(("Data Source=" + sqlStringBuilder.DataSource + "; Integrated Security=" + true.ToString() +
						"; Connect Timeout=" + sqlStringBuilder.ConnectTimeout.ToString() + ";"));
		}

		/// <summary>
		/// Gets a list of all databases on the mssql server
		/// </summary>
		/// <param name="server">Target server name</param>
		/// <param name="connectionTimeout">The connection timeout</param>
		/// <returns>List of database names</returns>
		public static List<string> GetDataBaseList(string server, int connectionTimeout = 10)
		{
			return GetDataBaseList(("Data Source=" + server + "; Integrated Security=" + true.ToString() +
						"; Connect Timeout=" + connectionTimeout.ToString() + ";"));
		}

		/// <summary>
		/// Gets a list of all tables of the current mssql database
		/// </summary>
		/// <returns>List of table names</returns>
		public List<string> GetTabelList()
		{
			return GetTabelList(ConnectionString);
		}

		/// <summary>
		/// Gets a list of all tables of the specifield mssql database
		/// </summary>
		/// <param name="server">Target server name</param>
		/// <param name="database">Target data base</param>
		/// <param name="connectionTimeout">Connection timeout</param>
		/// <returns>List of table names from the selected database</returns>
		public static List<string> GetTabelList(string server, string database, int connectionTimeout = 10)
		{
			SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
			connectionStringBuilder.DataSource = server;
			connectionStringBuilder.IntegratedSecurity = true;
			connectionStringBuilder.InitialCatalog = database;
			connectionStringBuilder.ConnectTimeout = connectionTimeout;
			return GetTabelList(connectionStringBuilder.ConnectionString);
		}
		#endregion
	}
}
