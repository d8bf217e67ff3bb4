/*
 * SQLite row that stores a mail string under a string Id primary key.
 */
#region

using SQLite;

#endregion

namespace IxveTix.Model;

public class DbMail
{
    [PrimaryKey] public string Id { get; set; }

    public string Mail { get; set; }
}
