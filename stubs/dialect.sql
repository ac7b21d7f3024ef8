-- Stand-in dialect: makes PostgreSQL, standing in for SQL Server, take the T-SQL that the program
-- sends. Loaded as superuser into each new database before db/schema.sql (stubs/pgsql.sh).

-- The program names dbo.DomainAlias.AliasName and dbo.FindUserID: a schema dbo first on the path.
CREATE SCHEMA dbo;
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET search_path = dbo, public', current_database()); END $$;
SET search_path = dbo, public;

-- CmdAllDomainRecords joins text with + (CU.UserName + '@' + CD.DomainName).
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

-- Bits are written as 0 and 1 (UPDATE Users SET UseInternalScan=0, InsertBuilder.AddBit).
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
