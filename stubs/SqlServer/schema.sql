-- Stand-in for the SQL Server database of Administration.Data, in plain SQLite SQL: the tables,
-- views (with row-level security on session_context) and stored procedures that the library's
-- statements name. Translated texts are JSON text such as {"en-GB":"Ann"}; GUIDs lower-case text;
-- OrganisationHierarchy a path such as '/1/3/' (a tenant's root organisation is '/').
-- Outside the procedure blocks everything runs once, when a database is created.

CREATE TABLE Tenants (TenantId UNIQUEIDENTIFIER PRIMARY KEY, TenantName NVARCHAR, PrimaryUrl NVARCHAR,
    TenantDescription NVARCHAR, TenantShortName NVARCHAR, ApigatewayUrl NVARCHAR);
CREATE TABLE TenantLanguages (TenantId UNIQUEIDENTIFIER, Language CHAR(5), CountryCode NVARCHAR,
    LanguageCode NVARCHAR, [Default] BIT, LTR BIT);
CREATE TABLE Organisations (TenantId UNIQUEIDENTIFIER, OrganisationId UNIQUEIDENTIFIER PRIMARY KEY,
    ParentId UNIQUEIDENTIFIER, OrganisationHierarchy NVARCHAR, Name NVARCHAR, SystemId NVARCHAR,
    Reference NVARCHAR, ShortName NVARCHAR, Archived BIT DEFAULT 0, DateCreated DATETIMEOFFSET, DateUpdated DATETIMEOFFSET);
CREATE TABLE Roles (TenantId UNIQUEIDENTIFIER, RoleId UNIQUEIDENTIFIER PRIMARY KEY, OrganisationId UNIQUEIDENTIFIER,
    Name NVARCHAR, Permissions INT DEFAULT 0);
CREATE TABLE GroupTypes (TenantId UNIQUEIDENTIFIER, GroupTypeId UNIQUEIDENTIFIER PRIMARY KEY,
    OrganisationId UNIQUEIDENTIFIER, Name NVARCHAR);
CREATE TABLE Users (TenantId UNIQUEIDENTIFIER, UserId UNIQUEIDENTIFIER PRIMARY KEY, OrganisationId UNIQUEIDENTIFIER,
    RoleId UNIQUEIDENTIFIER, FirstName NVARCHAR, LastName NVARCHAR, Email NVARCHAR UNIQUE, Reference NVARCHAR,
    ExternalIdentifier NVARCHAR, Verified BIT DEFAULT 0, Archived BIT DEFAULT 0, DateCreated DATETIMEOFFSET, DateUpdated DATETIMEOFFSET);
CREATE TABLE Groups (TenantId UNIQUEIDENTIFIER, GroupId UNIQUEIDENTIFIER PRIMARY KEY, OrganisationId UNIQUEIDENTIFIER,
    GroupTypeId UNIQUEIDENTIFIER, SystemId NVARCHAR, Reference NVARCHAR, Name NVARCHAR, Description NVARCHAR,
    StartDate DATETIMEOFFSET, EndDate DATETIMEOFFSET, Archived BIT DEFAULT 0, Integrated BIT DEFAULT 0,
    DateCreated DATETIMEOFFSET, DateUpdated DATETIMEOFFSET);
CREATE TABLE GroupUsers (TenantId UNIQUEIDENTIFIER, GroupId UNIQUEIDENTIFIER, UserId UNIQUEIDENTIFIER, RoleId UNIQUEIDENTIFIER);
CREATE TABLE Terminology (TenantId UNIQUEIDENTIFIER, OrganisationId UNIQUEIDENTIFIER, TermKey NVARCHAR,
    Language NVARCHAR, Value NVARCHAR);
-- EntityType: 'User', 'Organisation' or 'GroupType'; values are kept per entity and language.
CREATE TABLE CustomProperties (TenantId UNIQUEIDENTIFIER, CustomPropertyId UNIQUEIDENTIFIER PRIMARY KEY,
    OrganisationId UNIQUEIDENTIFIER, EntityType NVARCHAR, GroupTypeId UNIQUEIDENTIFIER, PropertyName NVARCHAR, DataType NVARCHAR);
CREATE TABLE CustomPropertyValues (TenantId UNIQUEIDENTIFIER, CustomPropertyId UNIQUEIDENTIFIER,
    EntityId UNIQUEIDENTIFIER, Language CHAR(5), PropertyValue NVARCHAR);

-- Row-level security: MKMADMINQUERY = 1 lifts every limit; otherwise rows of the session's tenant
-- under the session's organisation hierarchy.
CREATE VIEW vw_Organisation_Get AS
SELECT o.OrganisationId, o.TenantId, o.ParentId, o.OrganisationHierarchy, o.Name, o.SystemId, o.Reference,
    o.ShortName, o.Archived, o.DateCreated, o.DateUpdated
FROM Organisations o
WHERE CAST(session_context('MKMADMINQUERY') AS INTEGER) = 1
   OR (o.TenantId = lower(session_context('TENANTID'))
       AND isdescendantof(o.OrganisationHierarchy, session_context('OrganisationHierarchy')));

CREATE VIEW vw_User_Get AS
SELECT u.UserId, u.TenantId, u.OrganisationId, o.OrganisationHierarchy, u.RoleId, u.FirstName, u.LastName,
    u.Email, u.Reference, u.ExternalIdentifier, u.Verified, u.Archived, u.DateCreated, u.DateUpdated
FROM Users u JOIN vw_Organisation_Get o ON o.OrganisationId = u.OrganisationId;

CREATE VIEW vw_Group_Get AS
SELECT g.GroupId, g.TenantId, g.OrganisationId, o.OrganisationHierarchy, g.GroupTypeId, g.SystemId, g.Reference,
    g.Name, g.Description, g.StartDate, g.EndDate, g.Archived, g.Integrated,
    (SELECT json_group_array(json_object('userId', u.UserId, 'organisationId', u.OrganisationId, 'roleId', gu.RoleId,
        'firstName', json(u.FirstName), 'lastName', json(u.LastName), 'email', u.Email))
     FROM GroupUsers gu JOIN Users u ON u.UserId = gu.UserId WHERE gu.GroupId = g.GroupId) AS Users
FROM Groups g JOIN vw_Organisation_Get o ON o.OrganisationId = g.OrganisationId;

-- Definitions made at an organisation serve the whole tenant: these views limit by tenant alone.
CREATE VIEW vw_GroupType_Get AS
SELECT gt.GroupTypeId, gt.TenantId, gt.OrganisationId, o.OrganisationHierarchy, gt.Name
FROM GroupTypes gt JOIN Organisations o ON o.OrganisationId = gt.OrganisationId
WHERE CAST(session_context('MKMADMINQUERY') AS INTEGER) = 1 OR gt.TenantId = lower(session_context('TENANTID'));

CREATE VIEW vw_Role_Get AS
SELECT r.RoleId, r.TenantId, r.OrganisationId, o.OrganisationHierarchy, r.Name, r.Permissions
FROM Roles r JOIN Organisations o ON o.OrganisationId = r.OrganisationId
WHERE CAST(session_context('MKMADMINQUERY') AS INTEGER) = 1 OR r.TenantId = lower(session_context('TENANTID'));

CREATE VIEW vw_CustomProperties AS
SELECT cp.CustomPropertyId, cp.TenantId, cp.OrganisationId, o.OrganisationHierarchy, cp.EntityType, cp.GroupTypeId,
    cp.PropertyName, cp.DataType
FROM CustomProperties cp JOIN Organisations o ON o.OrganisationId = cp.OrganisationId
WHERE CAST(session_context('MKMADMINQUERY') AS INTEGER) = 1 OR cp.TenantId = lower(session_context('TENANTID'));
CREATE VIEW vw_UserCustomProperties_Get AS
SELECT CustomPropertyId, TenantId, OrganisationId, OrganisationHierarchy, PropertyName, DataType
FROM vw_CustomProperties WHERE EntityType = 'User';
CREATE VIEW vw_OrganisationCustomProperties_Get AS
SELECT CustomPropertyId, TenantId, OrganisationId, OrganisationHierarchy, PropertyName, DataType
FROM vw_CustomProperties WHERE EntityType = 'Organisation';
CREATE VIEW vw_GroupTypeCustomProperties_Get AS
SELECT CustomPropertyId, TenantId, OrganisationId, OrganisationHierarchy, GroupTypeId, PropertyName, DataType
FROM vw_CustomProperties WHERE EntityType = 'GroupType';

-- An organisation's terms: for each key and language the value set at the nearest organisation
-- on its path to the root, as {"key":{"language":{"Value":"text"}}}.
CREATE VIEW vw_Terminology_Get AS
SELECT o.OrganisationId, o.TenantId, o.OrganisationHierarchy,
    (SELECT json_group_object(k.TermKey, json(k.Languages)) FROM (
        SELECT t.TermKey, json_group_object(t.Language, json_object('Value', t.Value)) AS Languages
        FROM Terminology t JOIN Organisations d ON d.OrganisationId = t.OrganisationId
        WHERE t.TenantId = o.TenantId AND isdescendantof(o.OrganisationHierarchy, d.OrganisationHierarchy)
          AND NOT EXISTS (SELECT 1 FROM Terminology t2 JOIN Organisations d2 ON d2.OrganisationId = t2.OrganisationId
              WHERE t2.TenantId = t.TenantId AND t2.TermKey = t.TermKey AND t2.Language = t.Language
                AND isdescendantof(o.OrganisationHierarchy, d2.OrganisationHierarchy)
                AND length(d2.OrganisationHierarchy) > length(d.OrganisationHierarchy))
        GROUP BY t.TermKey) k) AS Terminology
FROM vw_Organisation_Get o;

-- Listings for EF Core: one row per entity and tenant language.
CREATE VIEW UsersListing AS
SELECT u.TenantId, u.UserId, NULL AS UserStatusId, u.OrganisationId, u.RoleId, l.Language, u.Verified, u.Archived,
    '' AS ProfileImagePath, json_extract(u.FirstName, '$."' || l.Language || '"') AS FirstName,
    json_extract(u.LastName, '$."' || l.Language || '"') AS LastName,
    json_extract(u.FirstName, '$."' || l.Language || '"') || ' ' || json_extract(u.LastName, '$."' || l.Language || '"') AS DisplayName,
    coalesce(u.Reference, '') AS Reference, coalesce(u.ExternalIdentifier, '') AS ExternalIdentifier, u.Email,
    coalesce(json_extract(r.Name, '$."' || l.Language || '"'), '') AS RoleName,
    coalesce(json_extract(o.Name, '$."' || l.Language || '"'), '') AS OrganisationName, u.DateCreated, u.DateUpdated,
    (SELECT COUNT(*) FROM GroupUsers gu WHERE gu.UserId = u.UserId) AS GroupCount
FROM vw_User_Get u JOIN TenantLanguages l ON l.TenantId = u.TenantId
JOIN Organisations o ON o.OrganisationId = u.OrganisationId LEFT JOIN Roles r ON r.RoleId = u.RoleId;

CREATE VIEW GroupsListing AS
SELECT g.TenantId, g.GroupId, g.OrganisationId, g.GroupTypeId, l.Language,
    json_extract(g.Name, '$."' || l.Language || '"') AS Name, json_extract(g.Description, '$."' || l.Language || '"') AS Description,
    g.Reference, g.SystemId, g.StartDate, g.EndDate, g.Archived
FROM vw_Group_Get g JOIN TenantLanguages l ON l.TenantId = g.TenantId;

CREATE VIEW OrganisationsListing AS
SELECT o.TenantId, o.OrganisationId, o.OrganisationHierarchy, l.Language, json_extract(o.Name, '$."' || l.Language || '"') AS Name,
    coalesce(o.SystemId, '') AS SystemId, o.Archived, coalesce(o.Reference, '') AS Reference, o.DateCreated, o.DateUpdated,
    coalesce(o.ShortName, '') AS ShortName,
    (SELECT COUNT(*) FROM Users u WHERE u.OrganisationId = o.OrganisationId) AS UserCount,
    (SELECT COUNT(*) FROM Groups g WHERE g.OrganisationId = o.OrganisationId) AS GroupCount,
    (SELECT COUNT(*) FROM Roles r WHERE r.OrganisationId = o.OrganisationId) AS RoleCount,
    (SELECT COUNT(*) FROM GroupTypes gt WHERE gt.OrganisationId = o.OrganisationId) AS GroupTypeCount,
    (SELECT COUNT(*) FROM CustomProperties cp WHERE cp.OrganisationId = o.OrganisationId AND cp.EntityType = 'Organisation') AS OrganisationCustomPropertiesCount,
    (SELECT COUNT(*) FROM CustomProperties cp WHERE cp.OrganisationId = o.OrganisationId AND cp.EntityType = 'GroupType') AS GroupCustomPropertiesCount,
    (SELECT COUNT(*) FROM CustomProperties cp WHERE cp.OrganisationId = o.OrganisationId AND cp.EntityType = 'User') AS UserCustomPropertiesCount
FROM vw_Organisation_Get o JOIN TenantLanguages l ON l.TenantId = o.TenantId;

CREATE VIEW UserGroupsListing AS
SELECT gu.TenantId, gu.UserId, gu.GroupId, l.Language
FROM GroupUsers gu JOIN TenantLanguages l ON l.TenantId = gu.TenantId;

CREATE VIEW PropertiesListing AS
SELECT v.TenantId, v.EntityId, cp.EntityType, v.Language, cp.PropertyName, cp.DataType, v.PropertyValue, l.[Default]
FROM CustomPropertyValues v JOIN CustomProperties cp ON cp.CustomPropertyId = v.CustomPropertyId
JOIN TenantLanguages l ON l.TenantId = v.TenantId AND l.Language = v.Language;
CREATE VIEW UserPropertiesListing AS
SELECT TenantId, EntityId AS UserId, Language, PropertyName, DataType, PropertyValue, [Default]
FROM PropertiesListing WHERE EntityType = 'User';
CREATE VIEW GroupPropertiesListing AS
SELECT TenantId, EntityId AS GroupId, Language, PropertyName, DataType, PropertyValue, [Default]
FROM PropertiesListing WHERE EntityType = 'GroupType';
CREATE VIEW OrganisationPropertiesListing AS
SELECT TenantId, EntityId AS OrganisationId, Language, PropertyName, DataType, PropertyValue, [Default]
FROM PropertiesListing WHERE EntityType = 'Organisation';

-- PROCEDURE sp_TenantCreate
INSERT INTO Tenants (TenantId, TenantName, TenantDescription) VALUES (@newid, @name, @description);
INSERT INTO TenantLanguages VALUES (@newid, 'en-GB', 'GB', 'en', 1, 1);
INSERT INTO Organisations (TenantId, OrganisationId, OrganisationHierarchy, Name, DateCreated)
VALUES (@newid, newid(), '/', json_object('en-GB', @name), strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now'));
INSERT INTO GroupTypes SELECT @newid, newid(), o.OrganisationId, json_object('en-GB', json_extract(t.value, '$.name'))
FROM Organisations o, json_each(@defaultGroupTypes) t WHERE o.TenantId = @newid;
INSERT INTO Roles (TenantId, RoleId, OrganisationId, Name)
SELECT @newid, newid(), o.OrganisationId, json_object('en-GB', json_extract(r.value, '$.name'))
FROM Organisations o, json_each(@defaultRoles) r WHERE o.TenantId = @newid;
INSERT INTO Terminology SELECT @newid, o.OrganisationId, t.TermKey, 'en-GB', t.Value
FROM Organisations o, (SELECT 'Organisation' AS TermKey, @organisation AS Value UNION ALL SELECT 'Group', @group
    UNION ALL SELECT 'GroupType', @grouptype UNION ALL SELECT 'User', @user UNION ALL SELECT 'Role', @role) t
WHERE o.TenantId = @newid;
SELECT TenantId FROM Tenants WHERE TenantId = @newid;
-- END

-- PROCEDURE sp_TenantUpdate
UPDATE Tenants SET TenantName = json_extract(@tenant, '$.tenantName'), PrimaryUrl = json_extract(@tenant, '$.primaryUrl'),
    TenantDescription = json_extract(@tenant, '$.tenantDescription'), TenantShortName = json_extract(@tenant, '$.tenantShortName'),
    ApigatewayUrl = json_extract(@tenant, '$.apigatewayUrl')
WHERE TenantId = @tenantId;
-- END

-- PROCEDURE sp_TenantDelete
DELETE FROM TenantLanguages WHERE TenantId = @tenantId;
DELETE FROM Tenants WHERE TenantId = @tenantId;
-- END

-- PROCEDURE sp_TenantDeleteAllData
DELETE FROM CustomPropertyValues WHERE TenantId = @tenantId;
DELETE FROM CustomProperties WHERE TenantId = @tenantId;
DELETE FROM Terminology WHERE TenantId = @tenantId;
DELETE FROM GroupUsers WHERE TenantId = @tenantId;
DELETE FROM Groups WHERE TenantId = @tenantId;
DELETE FROM Users WHERE TenantId = @tenantId;
DELETE FROM GroupTypes WHERE TenantId = @tenantId;
DELETE FROM Roles WHERE TenantId = @tenantId;
DELETE FROM Organisations WHERE TenantId = @tenantId;
DELETE FROM TenantLanguages WHERE TenantId = @tenantId;
DELETE FROM Tenants WHERE TenantId = @tenantId;
-- END

-- PROCEDURE sp_TenantExport
SELECT json_object(
    'languages', (SELECT json_group_array(json_object('language', Language, 'countryCode', CountryCode,
        'languageCode', LanguageCode, 'default', [Default], 'ltr', LTR)) FROM TenantLanguages WHERE TenantId = @tenantId),
    'roles', (SELECT json_group_array(json_object('name', json(Name), 'permissions', Permissions)) FROM Roles WHERE TenantId = @tenantId),
    'groupTypes', (SELECT json_group_array(json_object('name', json(Name))) FROM GroupTypes WHERE TenantId = @tenantId),
    'terminology', (SELECT json_group_array(json_object('key', t.TermKey, 'language', t.Language, 'value', t.Value))
        FROM Terminology t JOIN Organisations o ON o.OrganisationId = t.OrganisationId
        WHERE t.TenantId = @tenantId AND o.ParentId IS NULL)) AS Export;
-- END

-- PROCEDURE sp_TenantImport
INSERT INTO TenantLanguages SELECT @tenantId, json_extract(value, '$.language'), json_extract(value, '$.countryCode'),
    json_extract(value, '$.languageCode'), 0, json_extract(value, '$.ltr')
FROM json_each(@tenant, '$.languages')
WHERE json_extract(value, '$.language') NOT IN (SELECT Language FROM TenantLanguages WHERE TenantId = @tenantId);
INSERT INTO Roles SELECT @tenantId, newid(), o.OrganisationId, json_extract(r.value, '$.name'), json_extract(r.value, '$.permissions')
FROM Organisations o, json_each(@tenant, '$.roles') r
WHERE o.TenantId = @tenantId AND o.ParentId IS NULL
  AND json_extract(r.value, '$.name') NOT IN (SELECT json(Name) FROM Roles WHERE TenantId = @tenantId);
INSERT INTO GroupTypes SELECT @tenantId, newid(), o.OrganisationId, json_extract(g.value, '$.name')
FROM Organisations o, json_each(@tenant, '$.groupTypes') g
WHERE o.TenantId = @tenantId AND o.ParentId IS NULL
  AND json_extract(g.value, '$.name') NOT IN (SELECT json(Name) FROM GroupTypes WHERE TenantId = @tenantId);
DELETE FROM Terminology WHERE TenantId = @tenantId
  AND OrganisationId IN (SELECT OrganisationId FROM Organisations WHERE TenantId = @tenantId AND ParentId IS NULL);
INSERT INTO Terminology SELECT @tenantId, o.OrganisationId, json_extract(t.value, '$.key'), json_extract(t.value, '$.language'),
    json_extract(t.value, '$.value')
FROM Organisations o, json_each(@tenant, '$.terminology') t WHERE o.TenantId = @tenantId AND o.ParentId IS NULL;
-- END

-- PROCEDURE sp_OrganisationCreate
INSERT INTO Organisations (TenantId, OrganisationId, ParentId, OrganisationHierarchy, Name, SystemId, Reference, ShortName, Archived, DateCreated)
SELECT p.TenantId, @newid, p.OrganisationId,
    p.OrganisationHierarchy || (1 + coalesce((SELECT max(CAST(substr(c.OrganisationHierarchy, length(p.OrganisationHierarchy) + 1) AS INTEGER))
        FROM Organisations c WHERE c.ParentId = p.OrganisationId), 0)) || '/',
    json_extract(@organisation, '$.name'), json_extract(@organisation, '$.systemId'), json_extract(@organisation, '$.reference'),
    json_extract(@organisation, '$.shortName'), coalesce(json_extract(@organisation, '$.archived'), 0), strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
FROM vw_Organisation_Get p WHERE p.OrganisationId = @parentId;
SELECT OrganisationId FROM Organisations WHERE OrganisationId = @newid;
-- END

-- PROCEDURE sp_OrganisationUpdate
UPDATE Organisations SET Name = json_extract(@organisation, '$.name'), SystemId = json_extract(@organisation, '$.systemId'),
    Reference = json_extract(@organisation, '$.reference'), ShortName = json_extract(@organisation, '$.shortName'),
    Archived = coalesce(json_extract(@organisation, '$.archived'), 0), DateUpdated = strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
WHERE OrganisationId = @organisationId AND OrganisationId IN (SELECT OrganisationId FROM vw_Organisation_Get);
-- END

-- PROCEDURE sp_OrganisationDelete
DELETE FROM Organisations WHERE OrganisationId = @organisationId AND OrganisationId IN (SELECT OrganisationId FROM vw_Organisation_Get);
-- END

-- PROCEDURE sp_UserCreate
INSERT INTO Users (TenantId, UserId, OrganisationId, RoleId, FirstName, LastName, Email, Reference, ExternalIdentifier, Verified, Archived, DateCreated)
SELECT o.TenantId, @newid, o.OrganisationId, json_extract(@user, '$.roleId'), json_extract(@user, '$.firstName'),
    json_extract(@user, '$.lastName'), json_extract(@user, '$.email'), json_extract(@user, '$.reference'),
    json_extract(@user, '$.externalIdentifier'), coalesce(json_extract(@user, '$.verified'), 0),
    coalesce(json_extract(@user, '$.archived'), 0), strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
FROM vw_Organisation_Get o WHERE o.OrganisationId = json_extract(@user, '$.organisationId');
SELECT UserId FROM Users WHERE UserId = @newid;
-- END

-- PROCEDURE sp_UserCreateBulk
INSERT INTO Users (TenantId, UserId, OrganisationId, RoleId, FirstName, LastName, Email, Reference, ExternalIdentifier, Verified, Archived, DateCreated)
SELECT o.TenantId, newid(), o.OrganisationId, json_extract(u.value, '$.roleId'), json_extract(u.value, '$.firstName'),
    json_extract(u.value, '$.lastName'), json_extract(u.value, '$.email'), json_extract(u.value, '$.reference'),
    json_extract(u.value, '$.externalIdentifier'), coalesce(json_extract(u.value, '$.verified'), 0),
    coalesce(json_extract(u.value, '$.archived'), 0), strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
FROM json_each(@users) u JOIN vw_Organisation_Get o ON o.OrganisationId = json_extract(u.value, '$.organisationId');
SELECT UserId FROM Users WHERE Email IN (SELECT json_extract(value, '$.email') FROM json_each(@users));
-- END

-- PROCEDURE sp_UserUpdate
UPDATE Users SET OrganisationId = json_extract(@user, '$.organisationId'), RoleId = json_extract(@user, '$.roleId'),
    FirstName = json_extract(@user, '$.firstName'), LastName = json_extract(@user, '$.lastName'), Email = json_extract(@user, '$.email'),
    Reference = json_extract(@user, '$.reference'), ExternalIdentifier = json_extract(@user, '$.externalIdentifier'),
    Verified = coalesce(json_extract(@user, '$.verified'), 0), Archived = coalesce(json_extract(@user, '$.archived'), 0),
    DateUpdated = strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
WHERE UserId = @userId AND UserId IN (SELECT UserId FROM vw_User_Get);
-- END

-- PROCEDURE sp_UserDelete
DELETE FROM GroupUsers WHERE UserId = @userId AND UserId IN (SELECT UserId FROM vw_User_Get);
DELETE FROM Users WHERE UserId = @userId AND UserId IN (SELECT UserId FROM vw_User_Get);
-- END

-- PROCEDURE sp_GroupCreate
INSERT INTO Groups (TenantId, GroupId, OrganisationId, GroupTypeId, SystemId, Reference, Name, Description, StartDate, EndDate, Archived, Integrated, DateCreated)
SELECT o.TenantId, @newid, o.OrganisationId, json_extract(@group, '$.groupTypeId'), json_extract(@group, '$.systemId'),
    json_extract(@group, '$.reference'), json_extract(@group, '$.name'), json_extract(@group, '$.description'),
    json_extract(@group, '$.startDate'), json_extract(@group, '$.endDate'), coalesce(json_extract(@group, '$.archived'), 0),
    coalesce(json_extract(@group, '$.integrated'), 0), strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
FROM vw_Organisation_Get o WHERE o.OrganisationId = json_extract(@group, '$.organisationId');
INSERT INTO GroupUsers SELECT g.TenantId, g.GroupId, json_extract(u.value, '$.userId'), json_extract(u.value, '$.roleId')
FROM Groups g, json_each(@group, '$.users') u WHERE g.GroupId = @newid AND u.type = 'object';
SELECT GroupId FROM Groups WHERE GroupId = @newid;
-- END

-- PROCEDURE sp_GroupUpdate
UPDATE Groups SET GroupTypeId = json_extract(@group, '$.groupTypeId'), SystemId = json_extract(@group, '$.systemId'),
    Reference = json_extract(@group, '$.reference'), Name = json_extract(@group, '$.name'),
    Description = json_extract(@group, '$.description'), StartDate = json_extract(@group, '$.startDate'),
    EndDate = json_extract(@group, '$.endDate'), Archived = coalesce(json_extract(@group, '$.archived'), 0),
    Integrated = coalesce(json_extract(@group, '$.integrated'), 0), DateUpdated = strftime('%Y-%m-%dT%H:%M:%S+00:00', 'now')
WHERE GroupId = @groupId AND GroupId IN (SELECT GroupId FROM vw_Group_Get);
DELETE FROM GroupUsers WHERE GroupId = @groupId AND json_type(@group, '$.users') = 'array'
  AND GroupId IN (SELECT GroupId FROM vw_Group_Get);
INSERT INTO GroupUsers SELECT g.TenantId, g.GroupId, json_extract(u.value, '$.userId'), json_extract(u.value, '$.roleId')
FROM vw_Group_Get g, json_each(@group, '$.users') u WHERE g.GroupId = @groupId AND u.type = 'object';
-- END

-- PROCEDURE sp_GroupDelete
DELETE FROM GroupUsers WHERE GroupId = @groupId AND GroupId IN (SELECT GroupId FROM vw_Group_Get);
DELETE FROM Groups WHERE GroupId = @groupId AND GroupId IN (SELECT GroupId FROM vw_Group_Get);
-- END

-- PROCEDURE sp_TerminologyUpdate
DELETE FROM Terminology WHERE OrganisationId = @organisationId
  AND OrganisationId IN (SELECT OrganisationId FROM vw_Organisation_Get);
INSERT INTO Terminology SELECT o.TenantId, o.OrganisationId, k.key, l.key, json_extract(l.value, '$.value')
FROM vw_Organisation_Get o, json_each(@terminology) k, json_each(k.value) l WHERE o.OrganisationId = @organisationId;
-- END

-- PROCEDURE sp_SingleTerminologyUpdate
DELETE FROM Terminology WHERE OrganisationId = @organisationId AND TermKey = @terminologyKey AND Language = @terminologyLanguage
  AND OrganisationId IN (SELECT OrganisationId FROM vw_Organisation_Get);
INSERT INTO Terminology SELECT o.TenantId, o.OrganisationId, @terminologyKey, @terminologyLanguage, @terminologyValue
FROM vw_Organisation_Get o WHERE o.OrganisationId = @organisationId;
-- END
