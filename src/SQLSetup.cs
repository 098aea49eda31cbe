/*
 * Reads a SQL script from disk and runs it on a SQL Server as the given login. The script is split
 * into batches at GO lines, and each batch is sent to the server as its own command. Both methods
 * log any failure before rethrowing it.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace CMRC
{
	internal class SQLSetup
	{
		public static string GetSql(string path)
		{
			try
			{
				using (StreamReader reader = new StreamReader(path))
				{
					return reader.ReadToEnd();
				}
			}
			catch (Exception e)
			{
				Utils.Log(e);
				throw e;
			}
		}

		public static void RunSql(string sql, string server, string user, string password)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = server;
			builder.UserID = user;
			builder.Password = password;
			try
			{
				using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
				{
					connection.Open();
					// GO is no T-SQL: it only ends a batch, on a line of its own.
					foreach (string batch in Regex.Split(sql, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					{
						// Text before the first GO or after the last can be blank, as can text
						// between two adjacent GO lines; such batches are skipped rather than
						// sent.
						if (batch.Trim() != String.Empty)
							new SqlCommand(batch, connection).ExecuteNonQuery();
					}
				}
			}
			catch (Exception e)
			{
				Utils.Log(e);
				throw e;
			}
		}
	}
}
