/*
 * Maps the configuration and Product_Master tables for LINQ to SQL queries, using the connection
 * string WebConfigINI gives for WebOrderConnection. Each column is bound by its property name,
 * since no Column attribute names one.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

/// <summary>LINQ to SQL over the WebOrderConnection of WebConfig.ini.</summary>
public class dbDataContext : DataContext
{
    public dbDataContext() : base(WebConfigINI.DatabaseConnetion(WebConfigINI.SectionName.WebOrderConnection))
    {
    }

    public Table<configuration> configurations
    {
        get { return GetTable<configuration>(); }
    }

    public Table<Product_Master> Product_Masters
    {
        get { return GetTable<Product_Master>(); }
    }
}

[Table(Name = "configuration")]
public class configuration
{
    [Column]
    public String Conf_name { get; set; }
    [Column]
    public String conf_value { get; set; }
}

[Table(Name = "Product_Master")]
public class Product_Master
{
    /// <summary>
    /// LINQ to SQL needs this primary key to track and update Product_Master rows.
    /// </summary>
    [Column(IsPrimaryKey = true)]
    public int Prod_Code { get; set; }
    [Column]
    public int Prod_BaseUnit { get; set; }
    [Column]
    public int Prod_Recent_SalTax { get; set; }
}
