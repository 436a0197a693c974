/*
 * Holds PostgreSQL query text the collector runs to gather database size and maintenance-run
 * statistics. Each query returns its rows as single JSON values through row_to_json. Several are
 * multi-statement scripts that fill session temp tables and then read them, so each must be sent
 * as one batch on one connection. The leading DROP TABLE IF EXISTS lets a script run again on the
 * same session.
 */
using System.Linq;
using System.Dynamic;
using Npgsql;
using Microsoft.CSharp.RuntimeBinder;
using Nest;

namespace elkcollect.Helper
{
    public static class CollectHelperQueries
    {
        /// <summary>
        /// Builds tmp_all_tbls_size with one row per table or index (relkind r or i) in every
        /// schema. Row width comes from pg_stats as each column's non-null share of avg_width plus
        /// 24 times the largest null_frac, or 1 when any column lacks stats. Expected bytes round
        /// rows times width up to whole blocks, so 1000 rows of width 50 with 8192-byte blocks give
        /// ceil(6.1) = 7 blocks, or 57344 bytes. Sums for pg_catalog plus pg_toast and for schema
        /// bp are cross-joined into one JSON row.
        /// </summary>
        public static string db_overall_size = @"DROP TABLE IF EXISTS ""tmp_all_tbls_size"", ""tmp_catalog_tbl_sizes"",""tmp_user_tbl_sizes"";
            SELECT ns.nspname AS schemaname, tbl.oid AS relid,tbl.reltuples,pg_relation_size(tbl.oid)::BIGINT as size, tbl.relname,tbl.relkind,tbl.relpages,
                    CASE
                        WHEN every(s.avg_width IS NOT NULL) THEN round((sum((1::double precision - s.null_frac) * s.avg_width::double precision) + max(s.null_frac) * 24::double precision)::numeric, 2)
                        ELSE 1
                    END AS datawidth into temp tmp_all_tbls_size
               FROM pg_attribute att
               JOIN pg_class tbl ON att.attrelid = tbl.oid
               JOIN pg_namespace ns ON ns.oid = tbl.relnamespace
               LEFT JOIN pg_stats s ON s.schemaname = ns.nspname AND s.tablename = tbl.relname AND s.attname = att.attname
              WHERE att.attnum > 0 AND (tbl.relkind = ANY (ARRAY['r'::""char"", 'i'::""char""]))
              GROUP BY ns.nspname, tbl.oid, tbl.relname,tbl.relkind,tbl.relpages,tbl.reltuples;

            select sum(size) as catalog_tbl_size_bytes, sum((ceil(reltuples* datawidth/current_setting('block_size')::NUMERIC)::bigint)*(current_setting('block_size')::NUMERIC)) AS catalog_tbl_expected_bytes into temp tmp_catalog_tbl_sizes from tmp_all_tbls_size where schemaname in ('pg_catalog','pg_toast');

            select sum(size) as user_tbl_size_bytes, sum((ceil(reltuples* datawidth/current_setting('block_size')::NUMERIC)::bigint)*(current_setting('block_size')::NUMERIC)) AS user_tbl_expected_bytes into temp tmp_user_tbl_sizes from tmp_all_tbls_size where schemaname = 'bp';

            select row_to_json(t) from( select extract(epoch from now())::bigint, current_database(), pg_database_size(current_database()), catalog_tbl_size_bytes, catalog_tbl_expected_bytes, user_tbl_size_bytes, user_tbl_expected_bytes FROM tmp_catalog_tbl_sizes,tmp_user_tbl_sizes) t;
                    ";

        /// <summary>
        /// For each relname, picks the row with the latest start_time among statuses other than m
        /// and n, then drops it if its status is n, s or p. A relname whose latest such run has
        /// status s or p therefore yields no row. Epoch columns become timestamps,
        /// last_elapsed_time is divided by 60, and the newest runs come first.
        /// </summary>
        public static string db_maintenance_detail = @"
            with max_start_time as (select relname,max(start_time) as start_time from bp.bpdb_maint_driver_hst where current_status not in('m', 'n') group by relname)
            select row_to_json(t) from(select to_timestamp(a.start_time),to_timestamp(end_time),a.last_elapsed_time/60 as run_time_min,a.* from bp.bpdb_maint_driver_hst a, max_start_time b
            where (a.relname,a.start_time)=(b.relname,b.start_time) and current_status not in ('n','s','p') order by start_time desc,current_status) t;
        ";

        /// <summary>
        /// Groups history by day, relname and status, counting f, d, t and p rows as failed and s
        /// rows as successful. elapsed_time spans the earliest start to the latest end in each
        /// group. The final select reports, per day and relname, the average elapsed time with
        /// FAILED or SUCCESSFUL labels. status is true only when no failed row exists that day
        /// under any relname.
        /// </summary>
        public static string db_maintenance_status = @"
            DROP TABLE IF EXISTS tmp_maint_daily_status;
            with failed_run_status as (select 
            to_timestamp(start_time)::date as start_time,
            age(max(to_timestamp(end_time)),min(to_timestamp(start_time))) as elapsed_time,
            false as status, count(1) as failed_record_count, 0 as successful_record_count,
            relname as failed_relname
            from bp.bpdb_maint_driver_hst 
            where current_status in ('f','d','t','p')
            group by to_timestamp(start_time)::date, failed_relname,current_status order by start_time),
            successful_run_status as (select 
            to_timestamp(start_time)::date as start_time,
            age(max(to_timestamp(end_time)),min(to_timestamp(start_time))) as elapsed_time,
            true as status, 0 as failed_record_count,count(1) as successful_record_count,
            relname as failed_relname
            from bp.bpdb_maint_driver_hst 
            --where current_status in ('s','n')
            where current_status in ('s')
            group by to_timestamp(start_time)::date,failed_relname,current_status order by start_time)
            select start_time, elapsed_time,
            status,failed_record_count,successful_record_count,failed_relname 
            into temp tmp_maint_daily_status
            from failed_run_status
            union
            select start_time, elapsed_time,
            status,failed_record_count,successful_record_count,failed_relname
            from successful_run_status;
            select row_to_json(t) from(select start_time,avg(elapsed_time) as elapsed_time,case when sum(failed_record_count) > 0 THEN 'FAILED' END as failed_status,
            case when sum(successful_record_count) > 0 THEN 'SUCCESSFUL' END as successful_status,
            (select not exists(select 1 from tmp_maint_daily_status where start_time = a.start_time and status = false)) as status,
            failed_relname as relname
            from tmp_maint_daily_status a
            group by start_time,relname
            order by start_time desc, failed_status,elapsed_time) t;";

        /// <summary>
        /// Groups by day only: status is false when any f, d, t or p row started that day, and true
        /// when the day has only s or n rows, giving one JSON row per day with the newest first.
        /// </summary>
        public static string db_maintenance_status_kibana = @"
            DROP TABLE IF EXISTS tmp_maint_daily_status;
            with failed_run_status as (select 
            to_timestamp(start_time)::date as start_time,
            case when current_status in ('f','d','t','p') then
            FALSE
            ELSE
            true end as status
            from bp.bpdb_maint_driver_hst 
            where current_status in ('f','d','t','p')
            group by to_timestamp(start_time)::date,current_status order by start_time),
            successful_run_status as (select 
            to_timestamp(start_time)::date as start_time,
            true as status
            from bp.bpdb_maint_driver_hst 
            where current_status in ('s','n')
            group by to_timestamp(start_time)::date,current_status order by start_time)
            select start_time,
            status into temp tmp_maint_daily_status
            from failed_run_status
            union
            select start_time,
            status
            from successful_run_status;

            select row_to_json(t) from( select start_time,
            (select not exists(select 1 from tmp_maint_daily_status where start_time = a.start_time and status = false)) as status
            from tmp_maint_daily_status a group by start_time order by start_time desc) t; ";
    }
}
