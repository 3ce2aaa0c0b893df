-- NAV vs. books, currency and exchange rate of foreign-currency invoices. $1 direction, $2..$3 period,
-- $4 all journals, $5 journal codes ("3,7"). nav_audit_*: Migrations/v1.0.sql.
WITH sor AS (
    SELECT * REPLACE (NULLIF(trim(puazo), '') AS puazo), nav_audit_norm(bizszam) AS bk, nav_audit_norm(puazo) AS pk
    FROM nav_audit_tetelek($1) WHERE $4 OR list_contains(string_split($5, ','), CAST(naplo AS VARCHAR))
),
nav AS (SELECT * FROM nav_audit_szamlak($1)),
-- the vouchers of the strongest match: own voucher number, full external number, normalized number
jelolt AS (
    SELECT id, bizid, szint, count(*) OVER (PARTITION BY id) AS biz_db, count(*) OVER (PARTITION BY bizid) AS nav_db
    FROM (SELECT n.id, s.bizid, min(CASE WHEN s.bk = n.k THEN 1 WHEN s.puazo = trim(n.invoice_number) THEN 2 ELSE 3 END) AS szint
          FROM nav n JOIN sor s ON s.bk = n.k OR s.pk = n.k GROUP BY ALL)
    QUALIFY szint = min(szint) OVER (PARTITION BY id)
),
-- plus the foreign-currency vouchers of the period that no NAV document matches
csoport AS (
    SELECT id, bizid, szint, biz_db, nav_db FROM jelolt
    UNION ALL
    SELECT NULL, bizid, NULL, 1, 0 FROM sor WHERE bizid NOT IN (SELECT bizid FROM jelolt)
    GROUP BY bizid HAVING bool_or(devnem <> 'HUF') AND bool_or(datum BETWEEN $2 AND $3)
),
konyv AS (
    SELECT c.id, max(c.szint) AS szint, max(c.biz_db) AS biz_db, max(c.nav_db) AS nav_db, count(*) AS sor_db,
           count(*) FILTER (s.devosszeg IS NULL) AS huf_sor_db, count(*) FILTER (s.devosszeg IS NULL AND NOT s.afa) AS hianyos,
           string_agg(s.bizid || '/' || s.tetid, ', ' ORDER BY s.bizid, s.tetid) AS sorok,
           string_agg(DISTINCT s.bizszam, ', ') AS bizszam, string_agg(DISTINCT s.puazo, ', ') AS puazo, string_agg(DISTINCT s.naplo_nev, ', ') AS naplo,
           min(s.partner_nev) AS partner_nev, min(s.adoszam) AS adoszam, min(s.datum) AS datum, min(s.teljdatum) AS telj,
           count(DISTINCT s.devnem) FILTER (s.devnem <> 'HUF') AS deviza_db,
           string_agg(DISTINCT s.devnem, ', ') FILTER (s.devnem <> 'HUF') AS devizak,
           sum(s.devosszeg) AS nevleges, sum(s.osszeg) AS huf, sum(s.osszeg) FILTER (s.devosszeg IS NOT NULL) AS deviza_huf,
           sum(s.osszeg) FILTER (s.devosszeg IS NULL AND s.afa) AS huf_afa,
           sum(s.osszeg) FILTER (s.osszeg > 0) AS poz_huf, sum(s.osszeg) FILTER (s.osszeg < 0) AS neg_huf,
           sum(s.devosszeg) FILTER (s.devosszeg > 0) AS poz_nevleges, sum(s.devosszeg) FILTER (s.devosszeg < 0) AS neg_nevleges,
           min(s.devarfolyam) AS arf_min, max(s.devarfolyam) AS arf_max
    FROM csoport c JOIN sor s USING (bizid)
    GROUP BY c.id, CASE WHEN c.id IS NULL THEN c.bizid END
),
par AS (
    SELECT n.*, a.* EXCLUDE (id, partner_nev, adoszam), a.id AS konyv_id, a.partner_nev AS konyv_partner, a.adoszam AS konyv_ado,
           CASE WHEN a.deviza_db = 0 THEN 'HUF' WHEN a.deviza_db = 1 THEN a.devizak ELSE '' END AS konyv_deviza,
           CAST(a.deviza_huf / NULLIF(a.nevleges, 0) AS DOUBLE) AS arf, a.deviza_huf - a.nevleges * n.exchange_rate AS maradek
    FROM konyv a FULL JOIN nav n ON n.id = a.id
    WHERE n.id IS NULL OR COALESCE(n.issue_date, n.delivery_date) BETWEEN $2 AND $3
          AND (upper(COALESCE(n.currency_code, '')) <> 'HUF' OR a.deviza_db > 0)
)
SELECT id AS nav_id, COALESCE(invoice_number, puazo) AS invoice_number, original_invoice_number, invoice_operation,
       partner_nev AS nav_partner, konyv_partner AS audit_partner_name, partner_ado AS nav_partner_tax, csoport AS nav_member_tax,
       konyv_ado AS audit_partner_tax, issue_date AS nav_issue_date, delivery_date AS nav_delivery_date, datum AS audit_booking_date,
       telj AS audit_delivery_date, bizszam AS audit_voucher_number, puazo AS audit_puazo, naplo AS audit_journal, sorok AS audit_record_ids,
       sor_db AS audit_record_count, huf_sor_db AS audit_control_lines,
       CASE szint WHEN 1 THEN 'SAJAT_BIZONYLATSZAM' WHEN 2 THEN 'TELJES_PUAZO' WHEN 3 THEN 'NORMALIZALT_TELJES_SZAMLASZAM' END AS match_method,
       currency_code AS nav_currency, konyv_deviza AS audit_currency, devizak AS audit_currency_codes, exchange_rate AS nav_rate,
       arf AS audit_implied_rate, CAST(round(exchange_rate, 2) AS DOUBLE) AS nav_rounded_rate, round(arf, 2) AS audit_rounded_rate,
       arf - CAST(exchange_rate AS DOUBLE) AS raw_rate_difference, round(arf, 2) - CAST(round(exchange_rate, 2) AS DOUBLE) AS rounded_rate_difference,
       invoice_gross_amount AS nav_gross_nominal, nevleges AS audit_gross_nominal, invoice_gross_amount_huf AS nav_gross_huf, huf AS audit_gross_huf,
       invoice_gross_amount - nevleges AS gross_nominal_difference, invoice_gross_amount_huf - huf AS gross_huf_difference,
       round(maradek, 2) AS huf_residual_at_nav_rate, huf_afa AS huf_only_vat, poz_huf AS audit_positive_huf, neg_huf AS audit_negative_huf,
       poz_nevleges AS audit_positive_nominal, neg_nevleges AS audit_negative_nominal, arf_min AS audit_recorded_rate_min, arf_max AS audit_recorded_rate_max,
       CASE WHEN id IS NULL THEN 'CSAK_KONYVELES'
            WHEN NOT azon THEN 'NAV_AZONOSITO_ELLENORIZENDO'
            WHEN konyv_id IS NULL THEN 'NINCS_KONYVELESI_PAR'
            WHEN biz_db > 1 THEN 'NEM_EGYERTELMU_KONYVELESI_PAR'
            WHEN nav_db > 1 THEN 'NEM_EGYERTELMU_NAV_PAR'
            WHEN COALESCE(trim(currency_code), '') = '' THEN 'HIANYZO_DEVIZANEM'
            WHEN deviza_db > 1 THEN 'VEGYES_KONYVELT_DEVIZA'
            WHEN konyv_deviza <> upper(trim(currency_code)) THEN 'DEVIZANEM_ELTERES'
            WHEN COALESCE(exchange_rate, 0) <= 0 OR invoice_gross_amount IS NULL OR nevleges IS NULL THEN 'HIANYZO_DEVIZAADAT'
            WHEN invoice_gross_amount = 0 OR nevleges = 0 THEN 'NULLA_DEVIZAOSSZEG'
            WHEN hianyos > 0 THEN 'HIANYOS_KONYVELT_DEVIZAALAP'
            WHEN sign(invoice_gross_amount) <> sign(nevleges) THEN 'ELOJEL_ELTERES'
            WHEN abs(maradek) < 0.01 THEN 'ARFOLYAM_EGYEZIK'
            -- each foreign line's HUF amount may be rounded to whole forints
            WHEN abs(maradek) <= sor_db - huf_sor_db THEN 'KEREKITESI_HATARON_BELUL'
            ELSE 'ARFOLYAM_ELTERES' END AS status
FROM par ORDER BY invoice_number
