using System.Data;
using MySql.Data.MySqlClient;

public class DBmanager
{
    /// <summary>
    /// Runs a query, or a CALL of a procedure that returns rows, and returns its first result set.
    /// </summary>
    public DataTable GetDataTable(string strQuery)
    {
        DataTable dt = new DataTable();
        using (MySqlConnection con = new MySqlConnection(Util.getApp("ConnectionString")))
        using (MySqlDataAdapter da = new MySqlDataAdapter(strQuery, con))
        {
            da.Fill(dt);
        }
        return dt;
    }

    public int ExecuteDML(string strQuery)
    {
        using (MySqlConnection con = new MySqlConnection(Util.getApp("ConnectionString")))
        using (MySqlCommand cmd = new MySqlCommand(strQuery, con))
        {
            con.Open();
            return cmd.ExecuteNonQuery();
        }
    }
}
