/*
 * Reads and writes document bytes in a MySQL DocStore table keyed by Id, for the direct-store path
 * that replaces HTTP transfers. Each call opens and disposes its own connection from the stored
 * connection string.
 */
using MySql.Data.MySqlClient;

namespace WSDDProtocolHandler
{
    public class MySqlDocStore : IDirectDocStore
    {
        private string connStr;

        public MySqlDocStore(string connStr)
        {
            this.connStr = connStr;

            // Connecting and counting rows during construction makes a bad connection string or a
            // missing DocStore table throw here rather than on first use.
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM DocStore";
                cmd.ExecuteScalar();
                conn.Close();
            }
        }

        /// <summary>
        /// Bere doc z DocStore, id dle seznamu (@see Done_DocStore)
        /// </summary>
        public byte[] VratDocStore(int id)
        {
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Doc FROM DocStore WHERE Id = @Id";
                // The id is passed as a parameter, not spliced into the SQL text.
                cmd.Parameters.AddWithValue("@Id", id);
                var doc = cmd.ExecuteScalar();
                conn.Close();
                // No matching row, or a Doc value that is not binary, yields null.
                return (doc as byte[]);
            }
        }

        /// <summary>
        /// Uloží doc do DocStore, id dle seznamu (@see Done_DocStore)
        /// </summary>
        public void UlozDocStore(int id, byte[] doc)
        {
            using (var conn = new MySqlConnection(connStr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // Only updates an existing row; an id with no row changes nothing and raises no
                // error.
                cmd.CommandText = "UPDATE DocStore SET Doc=@Doc WHERE Id = @Id";
                cmd.Parameters.AddWithValue("@Doc", doc);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }
    }
}
