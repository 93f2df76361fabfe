/*
 * Error, Warning and Information are string constants meant for MessageType, though the property
 * itself accepts any string.
 */
namespace Administration.Data.Models.DTO;

public class ImportReturnMessage
{
    public const string Error = "Error";
    public const string Warning = "Warning";
    public const string Information = "Information";
    public string MessageType { get; set; }

    public string Message { get; set; }
}
