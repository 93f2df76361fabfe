/*
 * Bindable settings holder carrying a single default connection string.
 */
namespace Administration.Data.Models.Options;

public class DynamicConnectionStringOptions
{
    public string DefaultConnectionString { get; set; }
}
