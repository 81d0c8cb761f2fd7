-- Tables of the DisputeResolve database that ProcessSafetoken reads and writes.
CREATE TABLE [DisputeResolve].[dbo].[SafeTokenConfig] (
    Token nvarchar(500) NOT NULL,
    DateUpdated datetime NOT NULL,
    IsDeleted bit NOT NULL
);

CREATE TABLE [DisputeResolve].[dbo].[SafetokenRecords] (
    Record nvarchar(4000) NOT NULL,
    Result nvarchar(500) NOT NULL,
    Status nvarchar(50) NOT NULL,
    DateProcessed datetime NOT NULL
);
