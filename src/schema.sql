-- The tables that the jobs read and that nothing in the library creates.
-- Load it into the working database: psql -f src/schema.sql
CREATE TABLE IF NOT EXISTS userfacl (usrname text PRIMARY KEY);
CREATE TABLE IF NOT EXISTS databasename (usrname text PRIMARY KEY);
CREATE TABLE IF NOT EXISTS db_version (db_version text PRIMARY KEY);
CREATE TABLE IF NOT EXISTS "Tables" ("Name" text PRIMARY KEY, "Version" integer);
