-- NortaLio company database, schema 1.0 (safe to run again)
CREATE SEQUENCE IF NOT EXISTS seq_auditxml_betoltesek;
CREATE SEQUENCE IF NOT EXISTS seq_nav_invoice;
CREATE SEQUENCE IF NOT EXISTS seq_nav_invoice_lines;
CREATE SEQUENCE IF NOT EXISTS seq_currency_exchange_rates;
CREATE SEQUENCE IF NOT EXISTS seq_saved_query_results;
CREATE SEQUENCE IF NOT EXISTS seq_audit_samples;
CREATE SEQUENCE IF NOT EXISTS seq_audit_sample_items;
CREATE SEQUENCE IF NOT EXISTS seq_import_files;

CREATE TABLE IF NOT EXISTS db_info (
    cegnev VARCHAR, megjegyzes VARCHAR, adoszam VARCHAR, cegjegyzekszam VARCHAR, szekhely VARCHAR,
    kapcsolattarto VARCHAR, email VARCHAR, telefonszam VARCHAR, ceg_ev VARCHAR, verzio VARCHAR,
    letrehozas TIMESTAMP DEFAULT CURRENT_TIMESTAMP, modositas TIMESTAMP, utolso_megnyitas TIMESTAMP
);

-- AuditXML tables: filled by appenders, column order = append order
CREATE TABLE IF NOT EXISTS auditxml_ellenorzes (
    naplok INTEGER, idoszakok INTEGER, szamlaszamok INTEGER, partnerek INTEGER, rogzitok INTEGER,
    fkbizonylatok INTEGER, fktetelek INTEGER
);

CREATE TABLE IF NOT EXISTS auditxml_xmladatok (
    verzio VARCHAR, letrehozo_program_nev VARCHAR, letrehozo_program_verzio VARCHAR, letrehozva TIMESTAMP
);

CREATE TABLE IF NOT EXISTS auditxml_cegadatok (
    nev VARCHAR, adoszam VARCHAR, kezdo_datum DATE, vegso_datum DATE, penznem VARCHAR, penz_egyseg VARCHAR,
    orszag VARCHAR, telepules VARCHAR, irszam VARCHAR, kozter_nev VARCHAR, kozter_jell VARCHAR, hazszam VARCHAR,
    epulet VARCHAR, lepcsohaz VARCHAR, emelet VARCHAR, ajto VARCHAR, kapcsolattarto VARCHAR, telefonszam VARCHAR
);

CREATE TABLE IF NOT EXISTS auditxml_naplok (kod INTEGER, nev VARCHAR);
CREATE TABLE IF NOT EXISTS auditxml_idoszakok (kod INTEGER, nev VARCHAR);
CREATE TABLE IF NOT EXISTS auditxml_rogzitok (kod INTEGER, nev VARCHAR);

CREATE TABLE IF NOT EXISTS auditxml_szamlaszamok (
    kod VARCHAR, nev VARCHAR, tkod VARCHAR, itkod VARCHAR, inev VARCHAR
);

CREATE TABLE IF NOT EXISTS auditxml_partnerek (
    kod VARCHAR, nev VARCHAR, adoszam VARCHAR, euadoszam VARCHAR, kapcsolt_partner VARCHAR, email VARCHAR
);

CREATE TABLE IF NOT EXISTS auditxml_bizonylatok (
    bizid INTEGER, naplo INTEGER, bizszam VARCHAR, datum DATE, idoszak INTEGER, megrsz VARCHAR
);

CREATE TABLE IF NOT EXISTS auditxml_tetelek (
    bizid INTEGER, tetid INTEGER, origazon VARCHAR, szoveg VARCHAR, tartozik VARCHAR, kovetel VARCHAR,
    tszamla VARCHAR, kszamla VARCHAR, osszeg DECIMAL(18,2), devosszeg DECIMAL(18,2), devnem VARCHAR,
    afaalap DECIMAL(18,2), afakulcs VARCHAR, sztdatum DATE, partner VARCHAR, puazo VARCHAR, teljdatum DATE,
    fizhatarido DATE, rogzito VARCHAR, rogzitve TIMESTAMP, afaev INTEGER, afahonap INTEGER, tartozik2 VARCHAR,
    kovetel2 VARCHAR, tszamla2 VARCHAR, kszamla2 VARCHAR, devarfolyam DECIMAL(18,6), szt INTEGER,
    szttetid INTEGER, munkaszam VARCHAR, ktsghely VARCHAR, egyeb1 VARCHAR, egyeb2 VARCHAR, egyeb3 VARCHAR
);

CREATE TABLE IF NOT EXISTS auditxml_parameterek_szamlaszamok (tipus VARCHAR, szamlaszam VARCHAR);

CREATE TABLE IF NOT EXISTS auditxml_betoltesek (
    id INTEGER PRIMARY KEY, betoltes_inditasa TIMESTAMP, betoltes_befejezese TIMESTAMP, fájlnev VARCHAR,
    statusz VARCHAR, uzenet VARCHAR
);

CREATE TABLE IF NOT EXISTS auditxml_osszesito_szintek (szamlaszam VARCHAR, nev VARCHAR, sorrend INTEGER);

-- NAV Online Számla
CREATE TABLE IF NOT EXISTS nav_invoice (
    id BIGINT PRIMARY KEY DEFAULT nextval('seq_nav_invoice'), invoice_direction VARCHAR, tax_number VARCHAR,
    invoice_number VARCHAR, original_invoice_number VARCHAR, modification_index INTEGER, batch_index INTEGER,
    issue_date DATE, delivery_date DATE, payment_date DATE, payment_method VARCHAR, accounting_delivery_date DATE,
    supplier_tax_number VARCHAR, supplier_group_member_tax_number VARCHAR, supplier_name VARCHAR,
    supplier_postal_code VARCHAR, supplier_city VARCHAR, supplier_country_code VARCHAR,
    supplier_bank_account_number VARCHAR, customer_tax_number VARCHAR, customer_group_member_tax_number VARCHAR,
    customer_name VARCHAR, customer_postal_code VARCHAR, customer_city VARCHAR, customer_country_code VARCHAR,
    customer_vat_status VARCHAR, invoice_operation VARCHAR, invoice_category VARCHAR, invoice_appearance VARCHAR,
    source VARCHAR, invoice_net_amount DECIMAL(18,2), invoice_vat_amount DECIMAL(18,2),
    invoice_gross_amount DECIMAL(18,2), invoice_net_amount_huf DECIMAL(18,2),
    invoice_vat_amount_huf DECIMAL(18,2), invoice_gross_amount_huf DECIMAL(18,2), currency_code VARCHAR,
    exchange_rate DECIMAL(18,6), transaction_id VARCHAR, line_count INTEGER,
    detailed_download_status VARCHAR DEFAULT 'pending', detailed_download_attempted_at TIMESTAMP,
    detailed_download_completed_at TIMESTAMP, detailed_download_error VARCHAR,
    UNIQUE (invoice_number, invoice_direction, tax_number)
);

-- no FOREIGN KEY: SettingsNavDataClearView deletes nav_invoice before the lines
CREATE TABLE IF NOT EXISTS nav_invoice_lines (
    id BIGINT PRIMARY KEY DEFAULT nextval('seq_nav_invoice_lines'), nav_invoice_id BIGINT, line_number INTEGER,
    line_description VARCHAR, line_expression_indicator INTEGER, line_nature_indicator INTEGER,
    quantity DECIMAL(22,6), unit_of_measure VARCHAR, unit_of_measure_own VARCHAR, unit_price DECIMAL(22,6),
    unit_price_huf DECIMAL(22,6), line_net_amount DECIMAL(18,2), line_net_amount_huf DECIMAL(18,2),
    line_vat_amount DECIMAL(18,2), line_vat_amount_huf DECIMAL(18,2), line_gross_amount DECIMAL(18,2),
    line_gross_amount_huf DECIMAL(18,2), line_amount_simplified INTEGER, vat_rate VARCHAR,
    vat_percentage DECIMAL(7,4), vat_content DECIMAL(7,4), vat_exemption VARCHAR, vat_out_of_scope VARCHAR,
    vat_domestic_reverse_charge INTEGER, no_vat_charge INTEGER, margin_scheme_indicator VARCHAR,
    intermediated_service INTEGER, deposit_indicator INTEGER, obligated_for_product_fee INTEGER,
    gpcexcise DECIMAL(18,2), advance_indicator INTEGER, advance_original_invoice VARCHAR,
    advance_payment_date DATE, advance_exchange_rate DECIMAL(18,6), product_codes VARCHAR
);

CREATE TABLE IF NOT EXISTS nav_technical_user (
    login VARCHAR, password VARCHAR, signing_key VARCHAR, exchange_key VARCHAR, tax_number VARCHAR,
    environment VARCHAR, created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
    updated_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS currency_exchange_rates (
    id BIGINT PRIMARY KEY DEFAULT nextval('seq_currency_exchange_rates'), currency_code VARCHAR,
    rate_date TIMESTAMP, unit INTEGER, rate_huf DOUBLE, source VARCHAR,
    created_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP, updated_at TIMESTAMP
);

-- Saved query results
CREATE TABLE IF NOT EXISTS saved_query_results (
    id BIGINT PRIMARY KEY DEFAULT nextval('seq_saved_query_results'), name VARCHAR, description VARCHAR,
    created_at TIMESTAMP, data_source VARCHAR, query_sql VARCHAR, query_conditions VARCHAR, row_count INTEGER,
    column_count INTEGER, total_value DECIMAL(18,2), value_column_name VARCHAR, group_by_column_name VARCHAR,
    is_favorite BOOLEAN DEFAULT false, tags VARCHAR, linked_mus_sample_id BIGINT
);

CREATE TABLE IF NOT EXISTS saved_query_auditxml_data (
    query_result_id BIGINT, row_index INTEGER, bizid INTEGER, bizszam VARCHAR, biz_datum DATE, megrsz VARCHAR,
    naplo_kod INTEGER, naplo_nev VARCHAR, idoszak_kod INTEGER, idoszak_nev VARCHAR, tetid INTEGER,
    origazon VARCHAR, szoveg VARCHAR, egyeb1 VARCHAR, egyeb2 VARCHAR, egyeb3 VARCHAR, tartozik VARCHAR,
    kovetel VARCHAR, tszamla VARCHAR, kszamla VARCHAR, osszeg DECIMAL(18,2), devosszeg DECIMAL(18,2),
    devnem VARCHAR, afaalap DECIMAL(18,2), afakulcs VARCHAR, sztdatum DATE, puazo VARCHAR, teljdatum DATE,
    fizhatarido DATE, rogzitve TIMESTAMP, afaev INTEGER, afahonap INTEGER, tszamla_nev VARCHAR,
    tszamla_tkod VARCHAR, tszamla_itkod VARCHAR, tszamla_inev VARCHAR, kszamla_nev VARCHAR, kszamla_tkod VARCHAR,
    kszamla_itkod VARCHAR, kszamla_inev VARCHAR, partner_kod VARCHAR, partner_nev VARCHAR,
    partner_adoszam VARCHAR, partner_euadoszam VARCHAR, kapcsolt_partner VARCHAR, partner_email VARCHAR,
    rogzito_kod VARCHAR, rogzito_nev VARCHAR
);

CREATE TABLE IF NOT EXISTS saved_query_nav_header_data (
    query_result_id BIGINT, row_index INTEGER, invoice_id BIGINT, invoice_number VARCHAR,
    invoice_direction VARCHAR, issue_date DATE, delivery_date DATE, payment_date DATE, payment_method VARCHAR,
    original_invoice_number VARCHAR, modification_index INTEGER, supplier_name VARCHAR,
    supplier_tax_number VARCHAR, supplier_city VARCHAR, supplier_postal_code VARCHAR,
    supplier_country_code VARCHAR, customer_name VARCHAR, customer_tax_number VARCHAR, customer_city VARCHAR,
    customer_postal_code VARCHAR, customer_country_code VARCHAR, customer_vat_status VARCHAR,
    invoice_operation VARCHAR, invoice_category VARCHAR, invoice_appearance VARCHAR, source VARCHAR,
    invoice_net_amount_huf DECIMAL(18,2), invoice_vat_amount_huf DECIMAL(18,2),
    invoice_gross_amount_huf DECIMAL(18,2), currency_code VARCHAR, exchange_rate DECIMAL(18,6),
    invoice_net_amount DECIMAL(18,2), invoice_vat_amount DECIMAL(18,2), invoice_gross_amount DECIMAL(18,2),
    transaction_id VARCHAR, batch_index INTEGER
);

CREATE TABLE IF NOT EXISTS saved_query_nav_full_data (
    query_result_id BIGINT, row_index INTEGER, invoice_id BIGINT, invoice_number VARCHAR,
    invoice_direction VARCHAR, issue_date DATE, delivery_date DATE, payment_date DATE, payment_method VARCHAR,
    original_invoice_number VARCHAR, modification_index INTEGER, supplier_name VARCHAR,
    supplier_tax_number VARCHAR, supplier_city VARCHAR, supplier_postal_code VARCHAR,
    supplier_country_code VARCHAR, customer_name VARCHAR, customer_tax_number VARCHAR, customer_city VARCHAR,
    customer_postal_code VARCHAR, customer_country_code VARCHAR, customer_vat_status VARCHAR,
    invoice_operation VARCHAR, invoice_category VARCHAR, invoice_appearance VARCHAR, source VARCHAR,
    invoice_net_amount_huf DECIMAL(18,2), invoice_vat_amount_huf DECIMAL(18,2),
    invoice_gross_amount_huf DECIMAL(18,2), currency_code VARCHAR, exchange_rate DECIMAL(18,6),
    invoice_net_amount DECIMAL(18,2), invoice_vat_amount DECIMAL(18,2), invoice_gross_amount DECIMAL(18,2),
    line_id BIGINT, line_number INTEGER, line_description VARCHAR, quantity DECIMAL(22,6),
    unit_of_measure VARCHAR, unit_price_huf DECIMAL(22,6), line_net_amount_huf DECIMAL(18,2),
    line_vat_amount_huf DECIMAL(18,2), line_gross_amount_huf DECIMAL(18,2), vat_rate VARCHAR,
    vat_percentage DECIMAL(7,4), vat_exemption VARCHAR, transaction_id VARCHAR, batch_index INTEGER
);

-- row_index -1 holds the column list
CREATE TABLE IF NOT EXISTS saved_query_generic_data (query_result_id BIGINT, row_index INTEGER, row_data VARCHAR);

-- MUS sampling
CREATE TABLE IF NOT EXISTS audit_samples (
    id BIGINT PRIMARY KEY DEFAULT nextval('seq_audit_samples'), saved_query_result_id BIGINT, name VARCHAR,
    created_at TIMESTAMP, value_column_name VARCHAR, group_by_column_name VARCHAR,
    reporting_group_column_name VARCHAR, negative_value_handling VARCHAR, overall_materiality DECIMAL(18,2),
    tolerable_misstatement_pct DECIMAL(18,4), tolerable_misstatement DECIMAL(18,2),
    expected_misstatement DECIMAL(18,2), confidence_level_pct DECIMAL(18,4), confidence_factor DECIMAL(18,4),
    population_total DECIMAL(18,2), population_count INTEGER, sampling_interval DECIMAL(18,2),
    random_start DECIMAL(18,2), sample_size INTEGER, sample_code VARCHAR, selected_export_fields_json VARCHAR,
    identifier_display_column_name VARCHAR, ai_analysis_text VARCHAR, ai_analysis_generated_at TIMESTAMP,
    ai_analysis_model VARCHAR
);

CREATE TABLE IF NOT EXISTS audit_sample_items (
    id BIGINT PRIMARY KEY DEFAULT nextval('seq_audit_sample_items'), sample_id BIGINT, item_index INTEGER,
    group_key VARCHAR, row_index INTEGER, item_value DECIMAL(18,2), cumulative_value DECIMAL(18,2),
    audit_note VARCHAR, audited_amount DECIMAL(18,2), is_certainty_item BOOLEAN, reporting_key VARCHAR
);

-- Excel import metadata (the imported tables themselves are created at run time)
CREATE TABLE IF NOT EXISTS import_files (
    id INTEGER PRIMARY KEY DEFAULT nextval('seq_import_files'), fajlnev VARCHAR, tabla_nev VARCHAR,
    leiras VARCHAR, pk_oszlop VARCHAR, sorok_szama INTEGER, letrehozas TIMESTAMP DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS import_file_columns (
    import_id INTEGER, oszlop_sorszam INTEGER, excel_oszlop_nev VARCHAR, db_oszlop_nev VARCHAR, adattipus VARCHAR,
    is_pk BOOLEAN
);

-- Views: tables unqualified, so they bind when the file is ATTACHed under another name
CREATE OR REPLACE VIEW v_auditxml_teljes AS
SELECT
    t.bizid, t.tetid, b.bizszam, b.datum AS biz_datum, b.megrsz,
    b.naplo AS naplo_kod, n.nev AS naplo_nev, b.idoszak AS idoszak_kod, i.nev AS idoszak_nev,
    t.origazon, t.szoveg,
    t.tartozik, t.kovetel, t.tszamla, t.kszamla, t.tartozik2, t.kovetel2, t.tszamla2, t.kszamla2,
    ts.nev AS tszamla_nev, ts.tkod AS tszamla_tkod, ts.itkod AS tszamla_itkod, ts.inev AS tszamla_inev,
    ks.nev AS kszamla_nev, ks.tkod AS kszamla_tkod, ks.itkod AS kszamla_itkod, ks.inev AS kszamla_inev,
    ts2.nev AS tszamla2_nev, ks2.nev AS kszamla2_nev,
    t.osszeg, t.devosszeg, t.devnem, t.devarfolyam, t.afaalap, t.afakulcs,
    t.sztdatum, t.puazo, t.teljdatum, t.fizhatarido, t.rogzitve, t.afaev, t.afahonap, t.szt, t.szttetid,
    t.partner AS partner_kod, p.nev AS partner_nev, p.adoszam AS partner_adoszam, p.euadoszam AS partner_euadoszam,
    p.kapcsolt_partner, p.email AS partner_email,
    t.rogzito AS rogzito_kod, r.nev AS rogzito_nev,
    t.munkaszam, t.ktsghely, t.egyeb1, t.egyeb2, t.egyeb3
FROM auditxml_tetelek t
JOIN auditxml_bizonylatok b ON b.bizid = t.bizid
LEFT JOIN auditxml_naplok n ON n.kod = b.naplo
LEFT JOIN auditxml_idoszakok i ON i.kod = b.idoszak
LEFT JOIN auditxml_szamlaszamok ts ON ts.kod = t.tartozik
LEFT JOIN auditxml_szamlaszamok ks ON ks.kod = t.kovetel
LEFT JOIN auditxml_szamlaszamok ts2 ON ts2.kod = t.tartozik2
LEFT JOIN auditxml_szamlaszamok ks2 ON ks2.kod = t.kovetel2
LEFT JOIN auditxml_partnerek p ON p.kod = t.partner
LEFT JOIN auditxml_rogzitok r ON r.kod = TRY_CAST(t.rogzito AS INTEGER);

CREATE OR REPLACE VIEW v_nav_invoice_head AS
SELECT
    id, invoice_number, invoice_direction, batch_index, tax_number,
    issue_date, delivery_date, payment_date, payment_method, accounting_delivery_date,
    original_invoice_number, modification_index,
    supplier_name, supplier_tax_number, supplier_group_member_tax_number,
    supplier_city, supplier_postal_code, supplier_country_code, supplier_bank_account_number,
    customer_name, customer_tax_number, customer_group_member_tax_number,
    customer_city, customer_postal_code, customer_country_code, customer_vat_status,
    invoice_operation, invoice_category, invoice_appearance, source,
    invoice_net_amount_huf, invoice_vat_amount_huf, invoice_gross_amount_huf,
    currency_code, exchange_rate, invoice_net_amount, invoice_vat_amount, invoice_gross_amount,
    transaction_id, line_count
FROM nav_invoice;

CREATE OR REPLACE VIEW v_nav_invoice_teljes AS
SELECT
    l.id AS line_id, n.id AS nav_invoice_id,
    n.invoice_number, n.invoice_direction, n.batch_index, n.tax_number,
    n.issue_date, n.delivery_date, n.payment_date, n.payment_method, n.accounting_delivery_date,
    n.original_invoice_number, n.modification_index,
    n.supplier_name, n.supplier_tax_number, n.supplier_group_member_tax_number,
    n.supplier_city, n.supplier_postal_code, n.supplier_country_code, n.supplier_bank_account_number,
    n.customer_name, n.customer_tax_number, n.customer_group_member_tax_number,
    n.customer_city, n.customer_postal_code, n.customer_country_code, n.customer_vat_status,
    n.invoice_operation, n.invoice_category, n.invoice_appearance, n.source,
    n.invoice_net_amount_huf, n.invoice_vat_amount_huf, n.invoice_gross_amount_huf,
    n.invoice_net_amount, n.invoice_vat_amount, n.invoice_gross_amount,
    n.currency_code, n.exchange_rate, n.transaction_id,
    l.line_number, l.line_description, l.line_expression_indicator, l.line_nature_indicator,
    l.quantity, l.unit_of_measure, l.unit_of_measure_own, l.unit_price, l.unit_price_huf,
    l.line_net_amount_huf, l.line_vat_amount_huf, l.line_gross_amount_huf,
    l.line_net_amount, l.line_vat_amount, l.line_gross_amount, l.line_amount_simplified,
    l.vat_rate, l.vat_percentage, l.vat_content, l.vat_exemption, l.vat_out_of_scope,
    l.vat_domestic_reverse_charge, l.no_vat_charge, l.margin_scheme_indicator,
    l.intermediated_service, l.deposit_indicator, l.obligated_for_product_fee, l.gpcexcise,
    l.advance_indicator, l.advance_original_invoice, l.advance_payment_date, l.advance_exchange_rate
FROM nav_invoice n
JOIN nav_invoice_lines l ON l.nav_invoice_id = n.id;

-- tipus 'S' = account (by tkod), 'O' = summary level (prefix of tkod); a level sorts before its accounts
CREATE OR REPLACE VIEW v_general_ledger_statement AS
WITH mozgas AS (
    SELECT tszamla AS tkod, osszeg AS tartozik, 0::DECIMAL(18,2) AS kovetel
    FROM auditxml_tetelek WHERE COALESCE(tszamla, '') <> ''
    UNION ALL
    SELECT kszamla, 0::DECIMAL(18,2), osszeg
    FROM auditxml_tetelek WHERE COALESCE(kszamla, '') <> ''
),
szamlak AS (
    SELECT sz.tkod, sz.nev,
           COALESCE(SUM(m.tartozik), 0) AS tartozik,
           COALESCE(SUM(m.kovetel), 0) AS kovetel,
           COUNT(m.tkod) AS tetelek
    FROM (SELECT tkod, COALESCE(MIN(nev) FILTER (WHERE kod = tkod), MIN(nev)) AS nev
          FROM auditxml_szamlaszamok WHERE COALESCE(tkod, '') <> '' GROUP BY tkod) sz
    LEFT JOIN mozgas m ON m.tkod = sz.tkod
    GROUP BY sz.tkod, sz.nev
)
SELECT tkod, nev, 'S' AS tipus, tartozik, kovetel, tartozik - kovetel AS egyenleg, tetelek, tkod || ' ' AS sort_key
FROM szamlak
UNION ALL
SELECT l.szamlaszam, l.nev, 'O',
       COALESCE(SUM(s.tartozik), 0), COALESCE(SUM(s.kovetel), 0),
       COALESCE(SUM(s.tartozik), 0) - COALESCE(SUM(s.kovetel), 0),
       CAST(COALESCE(SUM(s.tetelek), 0) AS BIGINT), l.szamlaszam
FROM auditxml_osszesito_szintek l
LEFT JOIN szamlak s ON s.tkod LIKE l.szamlaszam || '%'
GROUP BY l.szamlaszam, l.nev;

-- NAV vs. books (Data/Queries/NavAudit*.sql). nav_audit_norm: an invoice number without case, spaces, '-' and '/'.
CREATE OR REPLACE MACRO nav_audit_norm(x) AS regexp_replace(upper(trim(x)), '[\s\-\/]', '', 'g');

-- Book lines on the invoice side of the partner account: customer debit (OUTBOUND), supplier credit (INBOUND). Accounts
-- from the Parameterek patterns, else 31% / 44%, 45% and VAT 46% (as PartnerAccountPatterns); afa: the counter account is VAT.
CREATE OR REPLACE MACRO nav_audit_tetelek(irany) AS TABLE
WITH minta AS (
    SELECT CASE WHEN tipus IN ('beafa', 'viafa', 'koafa') THEN 'afa' ELSE tipus END AS tipus, szamlaszam AS minta
    FROM auditxml_parameterek_szamlaszamok WHERE COALESCE(TRIM(szamlaszam), '') <> ''
),
minden_minta AS (
    SELECT * FROM minta
    UNION ALL SELECT * FROM (VALUES ('vevo', '31%'), ('szallito', '44%'), ('szallito', '45%')) v(tipus, minta)
    WHERE NOT EXISTS (SELECT 1 FROM minta WHERE tipus IN ('vevo', 'szallito'))
    UNION ALL SELECT 'afa', '46%' WHERE NOT EXISTS (SELECT 1 FROM minta WHERE tipus = 'afa')
)
SELECT t.bizid, t.tetid, b.bizszam, b.datum, b.naplo, nap.nev AS naplo_nev, t.partner, p.nev AS partner_nev, p.adoszam, p.euadoszam,
       NULLIF(left(regexp_replace(COALESCE(p.adoszam, ''), '[^0-9]', '', 'g'), 8), '') AS adokulcs,
       t.osszeg, t.devosszeg, NULLIF(upper(trim(t.devnem)), '') AS devnem, t.devarfolyam, t.teljdatum, t.puazo, t.szttetid,
       CASE WHEN t.afahonap BETWEEN 1 AND 12 THEN make_date(t.afaev, t.afahonap, 1) END AS afaidoszak,
       EXISTS (SELECT 1 FROM minden_minta m WHERE m.tipus = 'afa'
               AND COALESCE(CASE WHEN irany = 'INBOUND' THEN t.tszamla ELSE t.kszamla END, '') LIKE m.minta) AS afa
FROM auditxml_tetelek t
JOIN auditxml_bizonylatok b ON b.bizid = t.bizid
LEFT JOIN auditxml_naplok nap ON nap.kod = b.naplo
LEFT JOIN auditxml_partnerek p ON p.kod = t.partner
WHERE EXISTS (SELECT 1 FROM minden_minta m WHERE m.tipus = CASE WHEN irany = 'INBOUND' THEN 'szallito' ELSE 'vevo' END
              AND COALESCE(CASE WHEN irany = 'INBOUND' THEN t.kszamla ELSE t.tszamla END, '') LIKE m.minta);

-- NAV documents of a direction with their partner (supplier for INBOUND, customer for OUTBOUND); azon: the number has a digit
-- and no other document of the direction has it.
CREATE OR REPLACE MACRO nav_audit_szamlak(irany) AS TABLE
SELECT n.*, CASE WHEN irany = 'INBOUND' THEN supplier_name ELSE customer_name END AS partner_nev,
       CASE WHEN irany = 'INBOUND' THEN supplier_tax_number ELSE customer_tax_number END AS partner_ado,
       CASE WHEN irany = 'INBOUND' THEN supplier_group_member_tax_number ELSE customer_group_member_tax_number END AS csoport,
       nav_audit_norm(invoice_number) AS k, NULLIF(nav_audit_norm(original_invoice_number), '') AS ko,
       regexp_matches(invoice_number, '[0-9]') AND count(*) OVER (PARTITION BY nav_audit_norm(invoice_number)) = 1 AS azon
FROM nav_invoice n WHERE invoice_direction = irany;

-- Book lines of the chosen journals (minden, or the codes "3,7") keyed by puazo or bizszam (kulcs), and the vouchers that
-- pair with each NAV document: booked under its own number, else (STORNO/MODIFY) under the original's; of these the ones of
-- the document's sign, but all own-number ones when none has its sign. A voucher pairs only with one key on its lines.
CREATE OR REPLACE MACRO nav_audit_sorok(irany, kulcs, minden, kodok) AS TABLE
SELECT *, NULLIF(nav_audit_norm(CASE WHEN kulcs = 'puazo' THEN puazo ELSE bizszam END), '') AS k
FROM nav_audit_tetelek(irany) WHERE minden OR list_contains(string_split(kodok, ','), CAST(naplo AS VARCHAR));

CREATE OR REPLACE MACRO nav_audit_parok(irany, kulcs, minden, kodok) AS TABLE
WITH biz AS (SELECT bizid, min(k) AS k, sum(osszeg) AS brutto FROM nav_audit_sorok(irany, kulcs, minden, kodok) GROUP BY bizid HAVING count(DISTINCT k) = 1)
SELECT id, bizid, direkt FROM (
    SELECT n.id, b.bizid, b.k = n.k AS direkt, COALESCE(sign(b.brutto) = sign(n.invoice_gross_amount_huf), FALSE) AS elojel
    FROM nav_audit_szamlak(irany) n JOIN biz b ON b.k = n.k OR b.k = n.ko AND NOT EXISTS (SELECT 1 FROM biz WHERE biz.k = n.k))
QUALIFY elojel OR direkt AND NOT bool_or(elojel) OVER (PARTITION BY id);
