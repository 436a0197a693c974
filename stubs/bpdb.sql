-- Stand-in for the appliance database bpdb: only the schema bp and the tables that elkcollect's SQL reads,
-- with a few rows dated relative to now(). Run by stubs/start as: psql -h 127.0.0.1 -U postgres -f bpdb.sql
DROP DATABASE IF EXISTS bpdb WITH (FORCE);
CREATE DATABASE bpdb;
\connect bpdb

CREATE SCHEMA bp;

CREATE TABLE bp.bpdb_maint_driver_hst (
    relname text,
    start_time bigint,
    end_time bigint,
    last_elapsed_time integer,
    current_status char(1)
);

INSERT INTO bp.bpdb_maint_driver_hst VALUES
    ('backups', extract(epoch from now() - interval '1 day')::bigint, extract(epoch from now() - interval '1 day' + interval '20 minutes')::bigint, 1200, 's'),
    ('jobs', extract(epoch from now() - interval '1 day')::bigint, extract(epoch from now() - interval '1 day' + interval '5 minutes')::bigint, 300, 'f'),
    ('backups', extract(epoch from now() - interval '2 days')::bigint, extract(epoch from now() - interval '2 days' + interval '18 minutes')::bigint, 1080, 's');

CREATE TABLE bp.sds_stats (
    stat_time timestamp,
    backup_no integer,
    done_epoch bigint,
    source_id integer,
    target_name text,
    bytes_sent bigint
);

INSERT INTO bp.sds_stats VALUES
    (now() - interval '2 hours', 290, extract(epoch from now() - interval '2 hours')::bigint, 1, 'dr-site', 734003200),
    (now() - interval '1 hour', 291, extract(epoch from now() - interval '1 hour')::bigint, 1, 'dr-site', 52428800),
    (now() - interval '3 days', 280, extract(epoch from now() - interval '3 days')::bigint, 1, 'dr-site', 1048576);

CREATE TABLE bp.bloat_datawidth_bpdb (
    relid oid,
    relname text,
    datawidth numeric
);

INSERT INTO bp.bloat_datawidth_bpdb
    SELECT oid, relname, 40 FROM pg_class WHERE relnamespace = 'bp'::regnamespace AND relkind = 'r';
ANALYZE;
