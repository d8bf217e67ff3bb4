/*
 * Supplies a SQLite connection and the path of the database file.
 */
namespace IxveTix
{
    public interface ISQLite
    {
        SQLite.SQLiteConnection GetConnection();
        string GetFilePath();
    }
}
