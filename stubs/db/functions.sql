-- Part of the native-database stand-in (PostgreSQL in place of SQL Server): the SQL Server
-- functions and operators that the scheduler's SQL uses, and plain stand-ins for the server's own
-- procedures and functions, each computed from its arguments. Loaded after db/schema.sql.

CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';

CREATE FUNCTION getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT localtimestamp';

CREATE FUNCTION len(text) RETURNS int
    LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';

CREATE FUNCTION charindex(text, anyelement) RETURNS int
    LANGUAGE sql IMMUTABLE AS 'SELECT position($1 in $2::text)';

CREATE FUNCTION stuff(text, int, int, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing $4 from $2 for $3)';

CREATE FUNCTION dateadd(text, numeric, timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$
    SELECT $3 + $2 * CASE lower($1)
        WHEN 'year' THEN interval '1 year' WHEN 'yy' THEN interval '1 year'
        WHEN 'month' THEN interval '1 month' WHEN 'mm' THEN interval '1 month'
        WHEN 'week' THEN interval '1 week' WHEN 'wk' THEN interval '1 week'
        WHEN 'day' THEN interval '1 day' WHEN 'dd' THEN interval '1 day' WHEN 'd' THEN interval '1 day'
        WHEN 'hour' THEN interval '1 hour' WHEN 'hh' THEN interval '1 hour'
        WHEN 'minute' THEN interval '1 minute' WHEN 'mi' THEN interval '1 minute' WHEN 'n' THEN interval '1 minute'
        WHEN 'second' THEN interval '1 second' WHEN 'ss' THEN interval '1 second' END $$;

-- Counts the unit boundaries crossed between the two times, as SQL Server does.
CREATE FUNCTION datediff(text, timestamp, timestamp) RETURNS int
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE lower($1)
        WHEN 'year' THEN (extract(year from $3) - extract(year from $2))::int
        WHEN 'month' THEN ((extract(year from $3) - extract(year from $2)) * 12 + extract(month from $3) - extract(month from $2))::int
        WHEN 'day' THEN ($3::date - $2::date) WHEN 'dd' THEN ($3::date - $2::date)
        WHEN 'hour' THEN (extract(epoch from date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600)::int
        WHEN 'minute' THEN (extract(epoch from date_trunc('minute', $3) - date_trunc('minute', $2)) / 60)::int
        ELSE extract(epoch from $3 - $2)::int END $$;

CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

CREATE FUNCTION timestamp_plus_days(timestamp, numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 + $2 * interval ''1 day''';
CREATE FUNCTION timestamp_minus_days(timestamp, numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 - $2 * interval ''1 day''';
CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = timestamp_plus_days);
CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = timestamp_minus_days);

CREATE SCHEMA IF NOT EXISTS dbo;

-- The day a task notification falls due: the date moved by the number of days. Working calendars
-- are not rebuilt, so every day counts.
CREATE FUNCTION dbo.wf_escalation(p_calendar_id int, p_date timestamp, p_days int) RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT $2 + COALESCE($3, 0) * interval ''1 day''';

-- 1 when the task is delayed: its forecast finish has passed and it has not finished.
CREATE FUNCTION dbo.task_deay_status(p_task_id int) RETURNS int
    LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM wbs_details WHERE task_id = p_task_id
        AND act_finish_date IS NULL AND forecast_finish_date < localtimestamp) THEN 1 ELSE 0 END $$;

-- The stored mail template of the object's workflow for the mail operation, if there is one.
CREATE FUNCTION wf_set_mail(p_object_type text, p_object_id int, p_login_name text, p_operation_id int)
    RETURNS TABLE (subject varchar, message varchar)
    LANGUAGE sql STABLE AS $$
    SELECT th.subject, th.message FROM wf_run wr
        JOIN wf_mail_config wmc ON wmc.wf_team_id = wr.wf_team_id AND wmc.mail_operation_id = p_operation_id
        JOIN template_header th ON th.template_id = wmc.mail_template_id
    WHERE wr.object_type = p_object_type AND wr.object_id = p_object_id LIMIT 1 $$;

-- The HTML link to a document on its server for an external mail.
CREATE FUNCTION mail_mapping_links(p_link_type text, p_mode int, p_server_id int, p_idoc_id int, p_parameters text)
    RETURNS text
    LANGUAGE sql STABLE AS $$
    SELECT COALESCE((SELECT '<a href="' || server_url || '?' || p_parameters || '">' || COALESCE(
        (SELECT doc_no FROM doc_info WHERE idoc_id = p_idoc_id), '') || '</a>'
        FROM server_mst WHERE server_id = p_server_id), '') $$;

-- The server's archival and obsolescence rules are not rebuilt: the stand-ins only answer.
CREATE FUNCTION obsolete_object(p_object_type text) RETURNS void
    LANGUAGE sql AS 'SELECT';
CREATE FUNCTION auto_archival() RETURNS void
    LANGUAGE sql AS 'SELECT';

-- SQL Server converts between text and numbers where a statement mixes them.
CREATE FUNCTION text_eq_int(text, int) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 = $2::text';
CREATE FUNCTION int_eq_text(int, text) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT $1::text = $2';
CREATE OPERATOR = (LEFTARG = text, RIGHTARG = int, FUNCTION = text_eq_int);
CREATE OPERATOR = (LEFTARG = int, RIGHTARG = text, FUNCTION = int_eq_text);
