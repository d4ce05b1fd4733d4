-- MailManager queue schema for PostgreSQL: the tables and the stored procedures that DataAccess calls.
-- A procedure PKG.PROC is the function pkg.proc; its inputs arrive as text in the order DataAccess adds them,
-- its outputs (PO_VC_ERRORBUF, PO_RETCODE) or its cursor are the function's result.

CREATE TABLE mail_header (
    email_header_id bigserial PRIMARY KEY,
    from_email_id   text,
    subject         text,
    message_body    text,
    created_by      integer,
    creation_date   date,
    status          text
);

CREATE TABLE mail_recipient (
    recipientsid      bigserial PRIMARY KEY,
    email_header_id   bigint NOT NULL REFERENCES mail_header,
    recipients_mailid text,
    recipient_type    text,
    status            text,
    failure_message   text,
    last_updated_date date
);

CREATE TABLE mail_attachment (
    attachment_id    bigserial PRIMARY KEY,
    email_header_id  bigint NOT NULL REFERENCES mail_header,
    attachment_name  text,
    attached_content bytea,
    last_update_date date
);

CREATE TABLE mail_template (
    message_id       text,
    messorfunctionid text,
    from_email       text,
    to_email         text,
    cc_email         text,
    subject          text,
    body_template    text
);

CREATE TABLE sec_app_err_instance (
    error_instance_id bigserial PRIMARY KEY,
    error_id          text,
    function_id       text,
    method_name       text,
    err_code          text,
    err_desc          text,
    created_by        integer,
    created_date      date
);

CREATE SCHEMA mailheader_pkg;
CREATE SCHEMA sec_error_instance_pkg;

CREATE FUNCTION mailheader_pkg.mailheader_insert_prc(pi_from_email_id text, pi_subject text, pi_message_body text,
    pi_created_by text, pi_creation_date text, pi_status text, OUT po_vc_errorbuf text, OUT po_retcode text) AS $$
    INSERT INTO mail_header (from_email_id, subject, message_body, created_by, creation_date, status)
    VALUES (pi_from_email_id, pi_subject, pi_message_body, pi_created_by::integer, to_date(pi_creation_date, 'DD-Mon-YYYY'), pi_status)
    RETURNING NULL::text, email_header_id::text;
$$ LANGUAGE sql;

CREATE FUNCTION mailheader_pkg.mailrecipient_insert_prc(pi_email_header_id text, pi_recipients_mailid text, pi_recipient_type text,
    pi_last_updated_date text, pi_status text, OUT po_vc_errorbuf text, OUT po_retcode text) AS $$
    INSERT INTO mail_recipient (email_header_id, recipients_mailid, recipient_type, status, last_updated_date)
    VALUES (pi_email_header_id::bigint, pi_recipients_mailid, pi_recipient_type, pi_status, to_date(pi_last_updated_date, 'DD-Mon-YYYY'))
    RETURNING NULL::text, recipientsid::text;
$$ LANGUAGE sql;

CREATE FUNCTION mailheader_pkg.mailattachment_insert_prc(pi_email_header_id text, pi_attachment_name text, pi_attached_content bytea,
    pi_last_update_date text, OUT po_vc_errorbuf text, OUT po_retcode text) AS $$
    INSERT INTO mail_attachment (email_header_id, attachment_name, attached_content, last_update_date)
    VALUES (pi_email_header_id::bigint, pi_attachment_name, pi_attached_content, to_date(pi_last_update_date, 'DD-Mon-YYYY'))
    RETURNING NULL::text, attachment_id::text;
$$ LANGUAGE sql;

-- The mails that have a recipient in the given status.
CREATE FUNCTION mailheader_pkg.mailheader_select_prc(pi_status text)
    RETURNS TABLE (email_header_id bigint, from_email_id text, subject text, message_body text) AS $$
    SELECT h.email_header_id, h.from_email_id, h.subject, h.message_body
    FROM mail_header h
    WHERE EXISTS (SELECT 1 FROM mail_recipient r WHERE r.email_header_id = h.email_header_id AND r.status = pi_status)
    ORDER BY h.email_header_id;
$$ LANGUAGE sql;

CREATE FUNCTION mailheader_pkg.mailrecipient_select_prc(pi_header_id text)
    RETURNS TABLE (recipientsid bigint, recipients_mailid text, recipient_type text) AS $$
    SELECT r.recipientsid, r.recipients_mailid, r.recipient_type
    FROM mail_recipient r
    WHERE r.email_header_id = pi_header_id::bigint
    ORDER BY r.recipientsid;
$$ LANGUAGE sql;

CREATE FUNCTION mailheader_pkg.mailattachments_select_prc(pi_header_id text)
    RETURNS TABLE (attachment_name text, attached_content bytea) AS $$
    SELECT a.attachment_name, a.attached_content
    FROM mail_attachment a
    WHERE a.email_header_id = pi_header_id::bigint
    ORDER BY a.attachment_id;
$$ LANGUAGE sql;

CREATE FUNCTION mailheader_pkg.mailrecipient_update_prc(pi_recipientsid text, pi_failuremessage text, pi_status text,
    OUT po_vc_errorbuf text, OUT po_retcode text) AS $$
    UPDATE mail_recipient
    SET status = pi_status, failure_message = pi_failuremessage, last_updated_date = current_date
    WHERE recipientsid = pi_recipientsid::bigint
    RETURNING NULL::text, recipientsid::text;
$$ LANGUAGE sql;

CREATE FUNCTION mailheader_pkg.mailtemplate_selbyid_prc(pi_message_id text, pi_messorfunctionid text)
    RETURNS TABLE (from_email text, to_email text, cc_email text, subject text, body_template text) AS $$
    SELECT t.from_email, t.to_email, t.cc_email, t.subject, t.body_template
    FROM mail_template t
    WHERE t.message_id = pi_message_id AND t.messorfunctionid IS NOT DISTINCT FROM pi_messorfunctionid;
$$ LANGUAGE sql;

CREATE FUNCTION sec_error_instance_pkg.sec_app_err_insert_prc(pi_error_id text, pi_function_id text, pi_method_name text,
    pi_err_code text, pi_err_desc text, pi_created_by text, pi_created_date text, OUT po_vc_errorbuf text, OUT po_retcode text) AS $$
    INSERT INTO sec_app_err_instance (error_id, function_id, method_name, err_code, err_desc, created_by, created_date)
    VALUES (pi_error_id, pi_function_id, pi_method_name, pi_err_code, pi_err_desc, pi_created_by::integer, to_date(pi_created_date, 'DD-Mon-YYYY'))
    RETURNING NULL::text, error_instance_id::text;
$$ LANGUAGE sql;
