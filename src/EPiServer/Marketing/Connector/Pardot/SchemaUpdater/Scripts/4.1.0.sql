CREATE TABLE IF NOT EXISTS tblMarketingConnectorVersion (ConnectorId TEXT PRIMARY KEY, Version TEXT NOT NULL);
INSERT OR REPLACE INTO tblMarketingConnectorVersion (ConnectorId, Version) VALUES (@ConnectorId, @Version);
