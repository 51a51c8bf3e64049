using MySql.Data.MySqlClient;

namespace WSDDProtocolHandler
{
    public class MySqlDocStore : IDirectDocStore
    {
        private string connStr;

        public MySqlDocStore(string connStr)
        {
            this.connStr = connStr;

            using (var open = new MySqlConnection(connStr))
            {
                open.Open();
                var Com = open.CreateCommand();
                Com.CommandText = "SELECT COUNT(*) FROM DocStore";
                var nCount = Com.ExecuteScalar();
                open.Close();
            }
        }

        /// <summary>
        /// Bere doc z DocStore, id dle seznamu (@see Done_DocStore)
        /// </summary>
        public byte[] VratDocStore(int id)
        {
            using (var open = new MySqlConnection(connStr))
            {
                open.Open();
                var Com = open.CreateCommand();
                Com.CommandText = "SELECT Doc FROM DocStore WHERE Id = @Id";
                Com.Parameters.AddWithValue("@Id", id);
                var nCount = Com.ExecuteScalar();
                open.Close();
                return (nCount as byte[]);
            }
        }

        /// <summary>
        /// Uloží doc do DocStore, id dle seznamu (@see Done_DocStore)
        /// </summary>
        public void UlozDocStore(int id, byte[] doc)
        {
            using (var open = new MySqlConnection(connStr))
            {
                open.Open();
                var Com = open.CreateCommand();
                Com.CommandText = "UPDATE DocStore SET Doc=@Doc WHERE Id = @Id";
                Com.Parameters.AddWithValue("@Doc", doc);
                Com.Parameters.AddWithValue("@Id", id);
                Com.ExecuteNonQuery();
                open.Close();
            }
        }
    }
}
