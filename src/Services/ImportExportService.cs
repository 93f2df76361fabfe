/*
 * Reads spreadsheet rows into import record objects by reflection, resolves their system ids into
 * database ids, validates them, creates users or groups from them, and builds spreadsheet
 * templates. An uploaded workbook goes to ValidateImportRecordsFromStream, which maps columns
 * named after the record's properties onto a new record per row and hands the list to
 * ValidateImportRecords. Validated records then go to ImportRecords, which creates each one
 * through ImportObject. GenerateImportTemplate writes the column layout the reader expects, so
 * both must expand properties the same way: properties marked ExcelIgnore are skipped and each
 * TranslatedProperty becomes one column per tenant language.
 */
using Administration.Data.Contracts;
using Administration.Data.Utility;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;
using ExcelDataReader;
using Microsoft.Extensions.Logging;
using Synemex.Tenant.Core.Models;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Reflection;
using System.Text.Json;

namespace Administration.Data.Services;

public class ImportExportService : IImportExportService
{
    private readonly IConnectionProvider _connectionProvider;
    private readonly IOrganisationDataService _organisationDataService;
    private readonly IGroupTypeDataService _groupTypeDataService;
    private readonly IUserDataService _userDataService;
    private readonly IGroupDataService _groupDataService;
    private readonly IRoleDataService _roleDataService;

    private readonly JsonSerializerOptions _jsonSerializerOptions;

    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly ITenantDataService _tenantDataService;

    public ImportExportService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions,
         IOrganisationDataService organisationDataService, IGroupTypeDataService groupTypeDataService, IGroupDataService groupDataService,
            IUserDataService userDataService, IRoleDataService roleDataService, ITenantDataService tenantDataService, Microsoft.Extensions.Logging.ILogger<ImportExportService> log)
    {
        _connectionProvider = connectionProvider;
        _jsonSerializerOptions = jsonSerializerOptions;
        _organisationDataService = organisationDataService;
        _groupTypeDataService = groupTypeDataService;
        _groupDataService = groupDataService;
        _userDataService = userDataService;
        _roleDataService = roleDataService;   
        _tenantDataService = tenantDataService;
        _logger = log;
    }


    public async Task<List<Models.DTO.ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, String tenantId) where T : IImportRecord, new()
    {
        var validationResults = new List<Models.DTO.ValidationResult<T>>();
        using (var reader = ExcelReaderFactory.CreateReader(stream))
        {
            // With UseHeaderRow set, the first sheet row becomes the DataTable column names, so
            // worksheet.Rows starts at the first data row and columns can be looked up by header
            // text.
            var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
            {
                ConfigureDataTable = _ => new ExcelDataTableConfiguration()
                {
                    UseHeaderRow = true
                }
            });
            // Only the first worksheet is read; any others in the workbook are ignored.
            var worksheet = dataSet.Tables[0];

            var rowCount = worksheet.Rows.Count;

            var records = new List<T>();
            // Columns are found by name here, so their order in the sheet does not matter, unlike
            // in the template writer.
            var properties = typeof(T).GetProperties();
            // tenantId must be a Guid string or Guid.Parse throws before any row is read; the
            // tenant's languages decide which translated columns are looked for.
            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            for (int row = 0; row < rowCount; row++)
            {
                var dataRow = worksheet.Rows[row];
                var record = new T();

                foreach (var property in properties)
                {
                    // Properties marked ExcelIgnore are never read from the sheet, matching the
                    // template, which gives them no column.
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null){               
                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            TranslatedProperty p = new TranslatedProperty();
                            foreach(var language in languages)
                            {
                                // A translated property is spread over one column per language,
                                // e.g. property Name and language en gives the header "Name(en)";
                                // columns for languages the tenant lacks are not read.
                                var name = property.Name + "(" + language.Name + ")";
                                if (dataRow.Table.Columns.Contains(name))
                                {
                                    var value = dataRow[name];
                                    // Empty cells come back as DBNull, so they add no entry for
                                    // that language.
                                    if(value != null && value != DBNull.Value)
                                    {
                                        p[language.Name] = value.ToString();
                                    }
                                }
                            }
                            // When no language column had a value the property is set to null
                            // rather than to an empty TranslatedProperty.
                            property.SetValue(record, p.Count > 0 ? p : null);
                        }

                        var columnName = property.Name;
                        if(dataRow.Table.Columns.Contains(columnName))
                        {
                            var value = dataRow[columnName];
                            // A missing column or empty cell leaves the property at the new
                            // record's default.
                            if (value != null && value != DBNull.Value)
                            {
                                // Special handling for non-string properties
                                if (property.PropertyType == typeof(DateTimeOffset) ||
                                    property.PropertyType == typeof(DateTimeOffset?))
                                {
                                    // A date that fails to parse is dropped silently, leaving the
                                    // property unset, rather than producing a validation message.
                                    if (DateTimeOffset.TryParse(value.ToString(), out DateTimeOffset dateValue))
                                    {
                                        property.SetValue(record, dateValue);
                                    }
                                }
                                else
                                {
                                    // Every other cell is passed as its text, whatever numeric or
                                    // date type the reader produced for it.
                                    property.SetValue(record, value.ToString());
                                }
                            }
                        }
                    }
                }
                records.Add(record);
            }

            // Validation runs once, after the whole sheet is mapped, and may change the records by
            // filling in looked-up ids.
            validationResults.AddRange(await ValidateImportRecords(records));
        }
        return validationResults;
    }

    /// <summary>
    /// Fills each record's database ids from its system ids, then runs its data annotation
    /// validation, returning one result per record in input order, each holding the record and its
    /// messages. The lookups come first so validation sees the ids they set. An exception for one
    /// record is logged and turned into a generic message on that record's result, and the loop
    /// goes on to the next record.
    /// </summary>
    private async Task<List<Models.DTO.ValidationResult<T>>> ValidateImportRecords<T>(IEnumerable<T> records) where T : IImportRecord
    {
        var validationResults = new List<Models.DTO.ValidationResult<T>>();
        foreach (T record in records)
        {
            var validationResult = new Models.DTO.ValidationResult<T>()
            {
                ImportObject = record,
                ValidationErrors = new List<string>()
            };
            try
            {
                var orgSystemId = record.GetOrganisationSystemId();
                var organisationId = await _organisationDataService.GetOrganisationBySystemIdAsync(orgSystemId);
                if (organisationId.HasValue)
                {
                    // The id is written by reflection on a property named OrganisationId, so a
                    // record type without one is left unchanged; when the organisation is not
                    // found nothing is set and no message is added here.
                    var property = record.GetType().GetProperty("OrganisationId");
                    property?.SetValue(record, organisationId);
                }
                // Lookup RoleId based on OrganisationRole for User records
                if (record is Models.DTO.UserRecord userRecord)
                {
                    if (userRecord.OrganisationRole != null)
                    {
                        // The role is chosen by matching OrganisationRole against any translation
                        // of a role's name; if none matches, First throws and the catch below
                        // records the generic message for this record. Where several roles match,
                        // the first returned wins.
                        var role = (await _roleDataService.GetAllRoles())
                        .Where(x => x.Name.Values.Contains(userRecord.OrganisationRole)).First();
                        userRecord.RoleId = role.RoleId;
                                    
                    }

                    var groupSystemId = record.GetGroupSystemId();
                    // A user record with no group system id skips the group lookup without a
                    // message; an id that finds no group adds one.
                    if (!String.IsNullOrEmpty(groupSystemId))
                    {
                        var groupId = await _groupDataService.GetGroupBySystemIdAsync(groupSystemId);
                        if (groupId.HasValue)
                        {
                            var property = record.GetType().GetProperty("GroupId");
                            property?.SetValue(record, groupId);
                        }
                        else
                        {
                            validationResult.ValidationErrors.Add("Group System Id doesn't relate to any groups");
                        }
                    }


                }

                // Lookup GroupTypeId for Group records
                if (record is Models.DTO.GroupRecord groupRecord)
                {
                    // This uses the OrganisationId set above in the same pass, so the organisation
                    // lookup must stay before it.
                    var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);
                    if (groupTypes.Count != 0)
                    {
                        // Group type names are matched against every translation, e.g. "Team"
                        // matches a type whose names are {en: "Team", fr: "Équipe"}; no match
                        // leaves GroupTypeId unset with no message.
                        var groupType = groupTypes.FirstOrDefault(x => x.Name.Values.Contains(groupRecord.GroupTypeName));
                        if (groupType != null)
                        {
                            groupRecord.GroupTypeId = groupType.GroupTypeId;
                        }
                    }
                }

                var validationContext = new ValidationContext(record);
                var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                // Passing true checks all attributes on every property, not only required ones;
                // the returned bool is not needed because the messages are collected from results.
                Validator.TryValidateObject(record, validationContext, results, true);
                validationResult.ValidationErrors.AddRange(results.Select(r => r.ErrorMessage));
                
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred during import validation.");
                // The exception detail goes only to the log; the record still gets a result, so
                // the caller sees one entry per input row.
                validationResult.ValidationErrors.Add("An unexpected error occurred during validation. Please try again.");
            }

            validationResults.Add(validationResult);
        }

        return validationResults;
    }

    /// <summary>
    /// Creates each record in turn and returns a summary; a record that fails does not stop the
    /// rest. Each input adds exactly one message: information on success, an error when nothing was
    /// created, or an error carrying the exception text. Only created objects go into
    /// ImportedObjects, so its count can be lower than the message count. The ids ImportObject
    /// copies are the ones filled in by ValidateImportRecords, so records are expected to have
    /// passed through it first.
    /// </summary>
    public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId) where T : IImportRecord
    {
        var importResult = new ImportReturnResult();
        foreach (var importObject in importObjects)
        {
            try
            {
                var importedObject = await ImportObject(importObject, tenantId);
                if(importedObject!= null)
                {
                    var message = new ImportReturnMessage()
                    {
                        MessageType = ImportReturnMessage.Information,
                        Message = typeof(T).Name + " successfully imported",
                    };
                    importResult.ImportedObjects.Add(importedObject);
                    importResult.Messages.Add(message);
                }
                else
                {
                    var message = new ImportReturnMessage()
                    {
                        MessageType = ImportReturnMessage.Error,
                        Message = $"Failed to create " + typeof(T).Name,
                    };
                    importResult.Messages.Add(message);
                }
            }
            catch (Exception ex)
            {
                var message = new ImportReturnMessage()
                {
                    MessageType = ImportReturnMessage.Error,
                    Message = $"Error occurred while creating " + typeof(T).Name + ": " + ex.Message,
                };
                importResult.Messages.Add(message);
            }
        }

        return importResult;
    }

    /// <summary>
    /// Record types other than UserRecord and GroupRecord return null, which ImportRecords reports
    /// as a failure.
    /// </summary>
    private async Task<Object?> ImportObject<T>(T importObject, String tenantId) where T : IImportRecord //Can return null if nothing is created
    {
        if (importObject is UserRecord userRecord)
        {
            var user = new User()
            {
                OrganisationId = userRecord.OrganisationId,
                FirstName = userRecord.FirstName,
                LastName = userRecord.LastName,
                Email = userRecord.Email,
                RoleId = userRecord.RoleId
            };
            return await _userDataService.CreateUser(user, "", "", false);
        }
        else if (importObject is GroupRecord groupRecord)
        {
            // Groups are created with an empty reference, not archived, not integrated and with no
            // custom properties; tenantId is passed on only for group creation.
            var group = new Group()
            {
                OrganisationId = groupRecord.OrganisationId,
                GroupTypeId = groupRecord.GroupTypeId,
                Reference = "",
                Name = groupRecord.Name,
                Description = groupRecord.Description,
                StartDate = groupRecord.StartDate, 
                EndDate = groupRecord.EndDate,
                Archived = false,
                Integrated = false,
                CustomProperties = null
            };
            return await _groupDataService.CreateGroup(group, tenantId);
        }
        return null;
    }



    /// <summary>
    /// Builds an .xlsx workbook whose header row follows the same rules the reader uses, so a
    /// filled-in copy can be uploaded unchanged.
    /// </summary>
    public async Task<byte[]> GenerateImportTemplate<T>(string tenantId) where T : IImportRecord, new()
    {
        using (var workbook = new XLWorkbook())
        {
            var worksheet = workbook.Worksheets.Add(typeof(T).Name + " Import Template");
            var properties = typeof(T).GetProperties();
            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            // Add headers
            int columnIndex = 1;
            foreach (var property in properties)
            {
                if(property.GetCustomAttribute<ExcelIgnoreAttribute>() == null) //Ignore Excel Ignore
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var language in languages)
                        {
                            // One header per tenant language, e.g. with languages en and fr a Name
                            // property yields "Name(en)" and "Name(fr)" in adjacent columns.
                            worksheet.Cell(1, columnIndex).Value = property.Name + "(" + language.Name + ")";
                            columnIndex++;
                        }
                    }
                    else
                    {
                        worksheet.Cell(1, columnIndex).Value = property.Name;
                        columnIndex++;
                    }
                }
            }
            // Only group templates get example rows; other record types get headers alone.
            if (typeof(T) == typeof(GroupRecord))
            {
                GenerateGroupData(worksheet, properties, languages);
            }
            // Save the workbook to a memory stream and return as a byte array
            using (var stream = new System.IO.MemoryStream())
            {
                // The workbook is saved into memory and returned as bytes while both are still
                // open, before the using blocks dispose them.
                workbook.SaveAs(stream);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// Writes two example group rows, sheet rows 2 and 3, under the headers. Each row is first
    /// built as a GroupRecord and then written by walking the properties in the same order and with
    /// the same skip and expand rules as the header loop, so each value lands under its header.
    /// Properties given no example value are written as empty text.
    /// </summary>
    private void GenerateGroupData(IXLWorksheet worksheet, PropertyInfo[] properties, List<LocalizationModel> languages)
    {
        var random = new Random();
        int columnIndex = 1;
        for (int row = 2; row <= 3; row++)
        {
            var record = new GroupRecord();
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        var translated = new TranslatedProperty();
                        foreach (var language in languages)
                        {
                            // For example, property Name in row 2 with language en gives "Group
                            // Name 2 (en)".
                            translated[language.Name] = $"Group {property.Name} {row} ({language.Name})";
                        }
                        property.SetValue(record, translated);
                    }
                    else if (property.Name == "StartDate")
                    {
                        // Start dates fall 1 to 29 days ahead and end dates 31 to 364 days ahead,
                        // since Random.Next excludes its upper bound, so each example end date is
                        // after its start date.
                        property.SetValue(record, DateTimeOffset.Now.AddDays(random.Next(1, 30)));
                    }
                    else if (property.Name == "EndDate")
                    {
                        property.SetValue(record, DateTimeOffset.Now.AddDays(random.Next(31, 365)));
                    }
                    else if (property.Name == "OrgReference")
                    {
                        property.SetValue(record, $"OrgRef{row}");
                    }
                    else if (property.Name == "OrgSystemId")
                    {
                        property.SetValue(record, $"OrgSysId{row}");
                    }
                    else if (property.Name == "GroupTypeName")
                    {
                        property.SetValue(record, $"Group Type {row}");
                    }
                }
            }
            // The column counter restarts for each row so both rows line up under the same
            // headers.
            columnIndex = 1;
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {

                    var value = property.GetValue(record);

                    // Every TranslatedProperty was filled above, so this value check picks out the
                    // same properties as the header loop's type check.
                    if (value is TranslatedProperty translatedName)
                    {
                        foreach (var language in languages)
                        {
                            worksheet.Cell(row, columnIndex).Value = translatedName[language.Name];
                            columnIndex++;
                        }
                    }
                    else
                    {
                        // Convert.ToString turns null into an empty string, so unset properties
                        // leave blank cells; dates are written in the current culture's format.
                        worksheet.Cell(row, columnIndex).Value = Convert.ToString(value);
                        columnIndex++;
                    }

                }
            }

        }
    }
}
