/*
 * Round-trips the import spreadsheets: a template generated for a record type is opened with
 * ClosedXML, rows are filled under their header names, and the workbook is saved to a stream and
 * validated. Only the valid records are then imported. Each test asserts the validation errors row
 * by row, so one good row beside rows broken in one way each shows which rule catches what. The
 * helpers locate a column by its header text in the first row of the first sheet.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;
using static Administration.Data.Tests.Stand;

namespace Administration.Data.Tests;

public class ImportTests
{
    [Fact]
    public async Task UserTemplateFilledInIsValidatedAndItsGoodRowsImported()
    {
        var (services, tenantId, root) = await NewTenant();
        // Rows name their organisation by system id, so the root gets a unique one before the
        // template is filled.
        root.SystemId = "ORG-" + Guid.NewGuid();
        await services.Get<IOrganisationDataService>().UpdateOrganisationAsync(root.OrganisationId, root);
        var import = services.Get<IImportExportService>();
        using var workbook = new XLWorkbook(new MemoryStream(await import.GenerateImportTemplate<UserRecord>(tenantId)));
        var email = Guid.NewGuid() + "@example.com";
        Fill(workbook, 2, ["FirstName(en-GB)", "Ann", "LastName(en-GB)", "Lee", "Email", email, "OrgSystemId", root.SystemId, "OrganisationRole", "Tutor"]);
        Fill(workbook, 3, ["FirstName(en-GB)", "Bob", "LastName(en-GB)", "Ray", "Email", "bob@example.com", "OrgSystemId", root.SystemId,
            "OrganisationRole", "Tutor", "GroupSystemId", "unknown", "GroupRole", "Student"]);
        Fill(workbook, 4, ["LastName(en-GB)", "Cole", "Email", "cy@example.com", "OrgSystemId", root.SystemId, "OrganisationRole", "Student"]);
        Fill(workbook, 5, ["FirstName(en-GB)", "Di", "LastName(en-GB)", "Dee", "Email", "di@example.com", "OrgSystemId", "unknown", "OrganisationRole", "Tutor"]);

        var results = await import.ValidateImportRecordsFromStream<UserRecord>(Save(workbook), tenantId);
        var imported = await import.ImportRecords(results.Where(r => r.IsValid).Select(r => r.ImportObject!).ToList(), tenantId);

        // One list of errors per data row, in row order: the first row passes, while an unknown
        // group system id, a missing first name and an unknown organisation system id each fail
        // with one message.
        Assert.Equal([[], ["Group System Id doesn't relate to any groups"], ["First name is required."], ["OrganisationId cannot be empty."]], results.Select(r => r.ValidationErrors));
        Assert.Equal("UserRecord successfully imported", Assert.Single(imported.Messages).Message);
        Assert.Equal("Ann", (await services.Get<IUserDataService>().GetUserByEmail(email)).FirstName["en-GB"]);
    }

    [Fact]
    public async Task GroupTemplateSamplesFilledInAreValidatedAndTheGoodOneImported()
    {
        var (services, tenantId, root) = await NewTenant();
        root.SystemId = "ORG-" + Guid.NewGuid();
        await services.Get<IOrganisationDataService>().UpdateOrganisationAsync(root.OrganisationId, root);
        var import = services.Get<IImportExportService>();
        using var workbook = new XLWorkbook(new MemoryStream(await import.GenerateImportTemplate<GroupRecord>(tenantId)));
        // The group template already holds sample rows; the test fills only the organisation and
        // group type, and on row 3 copies StartDate into EndDate so equal dates meet the strict
        // end-after-start rule.
        Assert.Equal("Group Name 2 (en-GB)", Cell(workbook, 2, "Name(en-GB)"));
        Fill(workbook, 2, ["OrgSystemId", root.SystemId, "GroupTypeName", "Cohort"]);
        Fill(workbook, 3, ["OrgSystemId", root.SystemId, "GroupTypeName", "Cohort", "EndDate", Cell(workbook, 3, "StartDate")]);

        var results = await import.ValidateImportRecordsFromStream<GroupRecord>(Save(workbook), tenantId);
        var imported = await import.ImportRecords(results.Where(r => r.IsValid).Select(r => r.ImportObject!).ToList(), tenantId);

        Assert.Equal([[], ["End Date must be greater than Start Date."]], results.Select(r => r.ValidationErrors));
        Assert.Equal("GroupRecord successfully imported", Assert.Single(imported.Messages).Message);
        var group = await services.Get<IGroupDataService>().GetGroupById(Assert.IsType<Group>(Assert.Single(imported.ImportedObjects)).GroupId);
        Assert.Equal("Group Name 2 (en-GB)", group.Name["en-GB"]);
    }

    /// <summary>
    /// Single throws when the header is absent or appears twice, so a misspelt header stops the
    /// test at once.
    /// </summary>
    private static int Column(XLWorkbook workbook, string header) =>
        workbook.Worksheet(1).Row(1).CellsUsed().Single(c => c.GetString() == header).Address.ColumnNumber;

    private static string Cell(XLWorkbook workbook, int row, string header) => workbook.Worksheet(1).Cell(row, Column(workbook, header)).GetString();

    /// <summary>
    /// The array holds header and value pairs; with an odd length the last header's value index
    /// runs past the end.
    /// </summary>
    private static void Fill(XLWorkbook workbook, int row, string[] headersAndValues)
    {
        for (var i = 0; i < headersAndValues.Length; i += 2)
        {
            workbook.Worksheet(1).Cell(row, Column(workbook, headersAndValues[i])).Value = headersAndValues[i + 1];
        }
    }

    private static MemoryStream Save(XLWorkbook workbook)
    {
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // SaveAs leaves the position at the end, where a reader would find nothing, so the stream
        // is rewound first.
        stream.Position = 0;
        return stream;
    }
}
