-- Stand-in for the source and POT databases' SQL Server schema, on PostgreSQL: the tables that the
-- agent imports and, for each, the export procedure that bcp's queryout calls, as a function.

CREATE TABLE BTLog (Id integer PRIMARY KEY, CreateDate timestamp NOT NULL, Description text);
CREATE TABLE InboxItem (Id integer PRIMARY KEY, CreateDate timestamp NOT NULL, ContentData text);
CREATE TABLE OutboxItem (Id integer PRIMARY KEY, CreateDate timestamp NOT NULL, ContentData text);

CREATE FUNCTION BTLogExport(fileName text, startDate timestamp, endDate timestamp) RETURNS SETOF BTLog
    LANGUAGE sql STABLE AS 'SELECT * FROM BTLog WHERE CreateDate >= startDate AND CreateDate < endDate ORDER BY Id';
CREATE FUNCTION InboxItemExport(fileName text, startDate timestamp, endDate timestamp) RETURNS SETOF InboxItem
    LANGUAGE sql STABLE AS 'SELECT * FROM InboxItem WHERE CreateDate >= startDate AND CreateDate < endDate ORDER BY Id';
CREATE FUNCTION OutboxItemExport(fileName text, startDate timestamp, endDate timestamp) RETURNS SETOF OutboxItem
    LANGUAGE sql STABLE AS 'SELECT * FROM OutboxItem WHERE CreateDate >= startDate AND CreateDate < endDate ORDER BY Id';
