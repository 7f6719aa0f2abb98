// Runs one short example per library part.
DuckDBExample.Run();
SharedSettingsExample.Run();
UtilitiesExample.Run();
ClsSQLServerExample.Run();
InventoryExample.Run();
SqlServerDataManagerExample.Run();
