/*
 * Raises a version 1.00 PICSWorkstation database to 1.01. PICSDatabase.RunUpdateScript runs it
 * as sa against PICSWorkstation when UpgradeDatabase finds version 1.00.
 */
UPDATE Version SET DatabaseVersion = '1.01' WHERE DatabaseVersion = '1.00';
GO
