-- Stand-in for the Oracle server's own SQL functions that the library writes into its Sql text:
-- TO_DATE gives a date with its time, as Oracle's DATE holds one. The schema oracle comes before
-- pg_catalog in the database's search path, so that it answers instead of PostgreSQL's to_date.
CREATE SCHEMA IF NOT EXISTS oracle;

CREATE OR REPLACE FUNCTION oracle.to_date(p_texto text, p_formato text) RETURNS timestamp
LANGUAGE sql IMMUTABLE AS $$ SELECT to_timestamp(p_texto, p_formato)::timestamp $$;

DO $$ BEGIN
    EXECUTE format('ALTER DATABASE %I SET search_path = oracle, pg_catalog, "$user", public', current_database());
END $$;
