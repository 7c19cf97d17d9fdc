-- The WMS database the SQL Server stand-in makes when its file is missing, with sample data.
CREATE TABLE WMS_TransactionHistory (ID INT PRIMARY KEY, OrgCode NVARCHAR, TransNum NVARCHAR, OrgName NVARCHAR, ActionValue NVARCHAR, Ident NVARCHAR);
CREATE TABLE WMS_ChangeLog (ID INTEGER PRIMARY KEY, TransactionID INT NOT NULL REFERENCES WMS_TransactionHistory (ID), TrackingType NVARCHAR, ColumnName NVARCHAR, PriorValue NVARCHAR, NewValue NVARCHAR, DateUpdated DATETIME, Updater NVARCHAR);
CREATE TABLE ONE_ProcessedIds (ChangeLogID INT NOT NULL);

INSERT INTO WMS_TransactionHistory VALUES
    (1, 'NW01', 'TR-1001', 'Northwind Depot', 'RECEIVE', 'PAL-0001'),
    (2, 'NW01', 'TR-1002', 'Northwind Depot', 'MOVE', NULL),
    (3, 'SE02', 'TR-1003', NULL, 'ADJUST', 'SKU-778'),
    (4, 'SE02', 'TR-1004', 'Southeast Hub', 'IMPORT', 'BATCH-9');
INSERT INTO WMS_ChangeLog (TransactionID, TrackingType, ColumnName, PriorValue, NewValue, DateUpdated, Updater) VALUES
    (1, 'INSERT', 'Quantity', NULL, '40', '2026-08-01 09:15:00.250', 'jsmith'),
    (2, 'UPDATE', 'Location', 'A-01-02', 'B-04-01', '2026-08-01 10:02:30', 'jsmith'),
    (2, 'UPDATE', 'Status', 'Stored', 'Moving', '2026-08-01 10:02:31', NULL),
    (3, 'UPDATE', 'Quantity', '12', '9', '2026-08-02 14:45:10.500', 'mlee'),
    (3, 'UPDATE', 'Reason', NULL, 'Damaged', '2026-08-02 14:45:10.500', 'mlee'),
    (3, 'UPDATE', 'Lot', 'L-55', NULL, '2026-08-02 14:45:11', 'mlee'),
    -- Over 1,000,000 bytes, which SyncJob skips.
    (4, 'INSERT', 'Manifest', NULL, hex(zeroblob(500001)), '2026-08-03 08:00:00', 'import');
