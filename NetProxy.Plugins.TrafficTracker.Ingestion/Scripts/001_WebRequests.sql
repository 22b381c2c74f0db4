-- The traffic the TrafficTracker plugin reports: one row per HTTP request, kept unique by its EventId so that a
-- batch delivered twice is stored once.
CREATE TABLE traffic.WebRequest
(
    EventId uniqueidentifier NOT NULL CONSTRAINT PK_WebRequest PRIMARY KEY NONCLUSTERED,
    ObservedUtc datetime2(7) NOT NULL,
    Source nvarchar(128) NOT NULL,
    Proxy nvarchar(128) NOT NULL,
    ListenPort int NOT NULL,
    IsTls bit NOT NULL,
    Host nvarchar(253) NOT NULL,
    Method nvarchar(32) NOT NULL,
    Path nvarchar(2048) NOT NULL,
    PathHash binary(32) NOT NULL,
    Query nvarchar(2048) NULL,
    HttpVersion tinyint NOT NULL,
    ClientAddress nvarchar(45) NOT NULL,
    UserAgent nvarchar(1024) NULL,
    UserAgentHash binary(32) NULL,
    Browser nvarchar(64) NULL,
    OperatingSystem nvarchar(64) NULL,
    DeviceType nvarchar(16) NULL,
    IsBot bit NULL,
    Referrer nvarchar(2048) NULL,
    ReferrerHash binary(32) NULL,
    ReferrerHost nvarchar(253) NULL,
    ContentType nvarchar(127) NULL,
    StatusCode smallint NULL,
    RequestBytes bigint NULL,
    ResponseBytes bigint NULL,
    DurationMs int NULL,
    ConnectionId uniqueidentifier NOT NULL
);
GO
CREATE CLUSTERED INDEX IX_WebRequest_ObservedUtc ON traffic.WebRequest (ObservedUtc);
GO
CREATE INDEX IX_WebRequest_Host_PathHash ON traffic.WebRequest (Host, PathHash);
GO
-- The rows of one batch, in the order WebRequestTable builds them (a table-valued parameter is matched by position).
CREATE TYPE traffic.WebRequestTableType AS TABLE
(
    EventId uniqueidentifier NOT NULL,
    ObservedUtc datetime2(7) NOT NULL,
    Source nvarchar(128) NOT NULL,
    Proxy nvarchar(128) NOT NULL,
    ListenPort int NOT NULL,
    IsTls bit NOT NULL,
    Host nvarchar(253) NOT NULL,
    Method nvarchar(32) NOT NULL,
    Path nvarchar(2048) NOT NULL,
    PathHash binary(32) NOT NULL,
    Query nvarchar(2048) NULL,
    HttpVersion tinyint NOT NULL,
    ClientAddress nvarchar(45) NOT NULL,
    UserAgent nvarchar(1024) NULL,
    UserAgentHash binary(32) NULL,
    Browser nvarchar(64) NULL,
    OperatingSystem nvarchar(64) NULL,
    DeviceType nvarchar(16) NULL,
    IsBot bit NULL,
    Referrer nvarchar(2048) NULL,
    ReferrerHash binary(32) NULL,
    ReferrerHost nvarchar(253) NULL,
    ContentType nvarchar(127) NULL,
    StatusCode smallint NULL,
    RequestBytes bigint NULL,
    ResponseBytes bigint NULL,
    DurationMs int NULL,
    ConnectionId uniqueidentifier NOT NULL
);
GO
-- Stores a batch, leaving out the requests already stored; returns how many were stored.
CREATE PROCEDURE traffic.IngestWebRequests
    @Requests traffic.WebRequestTableType READONLY
AS
BEGIN
    SET NOCOUNT ON;

    INSERT traffic.WebRequest (EventId, ObservedUtc, Source, Proxy, ListenPort, IsTls, Host, Method, Path, PathHash, Query, HttpVersion,
        ClientAddress, UserAgent, UserAgentHash, Browser, OperatingSystem, DeviceType, IsBot, Referrer, ReferrerHash,
        ReferrerHost, ContentType, StatusCode, RequestBytes, ResponseBytes, DurationMs, ConnectionId)
    SELECT EventId, ObservedUtc, Source, Proxy, ListenPort, IsTls, Host, Method, Path, PathHash, Query, HttpVersion,
        ClientAddress, UserAgent, UserAgentHash, Browser, OperatingSystem, DeviceType, IsBot, Referrer, ReferrerHash,
        ReferrerHost, ContentType, StatusCode, RequestBytes, ResponseBytes, DurationMs, ConnectionId
    FROM (SELECT *, ROW_NUMBER() OVER (PARTITION BY EventId ORDER BY ObservedUtc) AS Copy FROM @Requests) AS n
    WHERE n.Copy = 1
        AND NOT EXISTS (SELECT 1 FROM traffic.WebRequest AS w WITH (UPDLOCK, HOLDLOCK) WHERE w.EventId = n.EventId);

    SELECT @@ROWCOUNT;
END
GO
-- Deletes at most @BatchSize requests from before @OlderThanUtc; returns how many were deleted.
CREATE PROCEDURE traffic.PurgeWebRequests
    @OlderThanUtc datetime2(7),
    @BatchSize int
AS
BEGIN
    SET NOCOUNT ON;

    DELETE TOP (@BatchSize) FROM traffic.WebRequest WHERE ObservedUtc < @OlderThanUtc;

    SELECT @@ROWCOUNT;
END
