/*
 * Names a connection and keeps its connection string and encryption setting as text.
 */
namespace CalvaRex
{
    public class ODBCConnection
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public string Encryption { get; set; }
    }
}
