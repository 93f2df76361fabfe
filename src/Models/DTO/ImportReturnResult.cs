/*
 * Outcome of an import run, holding the messages raised and the objects imported.
 */
using System.Collections.Generic;

namespace Administration.Data.Models.DTO;

public class ImportReturnResult
{
    public List<ImportReturnMessage> Messages { get; set; } = new();
    
    public List<object> ImportedObjects { get; set; } = new();
}
