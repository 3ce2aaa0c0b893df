-- NAV vs. books, delivery date and VAT period per NAV document. $1 direction, $2 book key ('puazo'|'bizszam'),
-- $3..$4 period, $5 tolerance (days), $6 all journals, $7 journal codes ("3,7"). nav_audit_*: Migrations/v1.0.sql.
WITH nav AS (SELECT * FROM nav_audit_szamlak($1) WHERE COALESCE(issue_date, delivery_date) BETWEEN $3 AND $4),
konyv AS (
    SELECT j.id, count(DISTINCT j.bizid) AS biz_db, bool_and(j.direkt) AS direkt, list(s.adokulcs) AS adokulcsok,
           string_agg(DISTINCT s.adoszam, ', ') AS adoszam, string_agg(DISTINCT s.bizszam, ', ') AS bizszam,
           string_agg(DISTINCT s.naplo_nev, ', ') AS naplo, min(s.datum) AS datum,
           count(DISTINCT s.teljdatum) AS telj_db, min(s.teljdatum) AS telj, count(DISTINCT s.afaidoszak) AS afa_db, min(s.afaidoszak) AS afa
    FROM nav_audit_parok($1, $2, $6, $7) j JOIN nav_audit_sorok($1, $2, $6, $7) s USING (bizid) GROUP BY j.id
),
par AS (
    SELECT n.*, a.* EXCLUDE (id), CASE
             WHEN NOT n.azon THEN 'NAV_AZONOSITO_ELLENORIZENDO'
             WHEN a.id IS NULL THEN 'NINCS_KONYVELESI_PAR'
             WHEN a.biz_db > 1 THEN 'NEM_EGYERTELMU_PAR'
             WHEN NOT a.direkt THEN CASE WHEN n.invoice_operation = 'STORNO' THEN 'SZTORNO' ELSE 'MODOSITO' END || '_PAR_EREDETI_SZAMLASZAMMAL'
             WHEN list_contains(a.adokulcsok, n.partner_ado) THEN 'PAR_SZAMLASZAM_ES_ADOSZAM'
             ELSE 'PAR_CSAK_SZAMLASZAMMAL' END AS paros,
           CASE WHEN a.telj_db = 1 THEN CAST(date_diff('day', n.delivery_date, a.telj) AS INTEGER) END AS nap
    FROM nav n LEFT JOIN konyv a ON a.id = n.id
)
SELECT id, invoice_number, original_invoice_number, invoice_operation, partner_nev, partner_ado, adoszam, bizszam, naplo,
       issue_date, delivery_date, telj, datum, nap, date_trunc('month', delivery_date), afa, paros, invoice_gross_amount_huf,
       CASE WHEN NOT azon OR COALESCE(biz_db, 0) <> 1 THEN 'NEM_VIZSGALHATO'
            WHEN delivery_date IS NULL THEN 'NAV_TELJESITES_HIANYZIK'
            WHEN telj_db = 0 THEN 'AUDIT_TELJESITES_HIANYZIK'
            WHEN telj_db > 1 THEN 'TOBB_AUDIT_TELJESITES'
            WHEN nap = 0 THEN 'EGYEZIK'
            WHEN abs(nap) <= $5 THEN 'TOLERANCIAN_BELUL'
            ELSE 'TELJESITESI_ELTERES' END,
       CASE WHEN NOT azon OR COALESCE(biz_db, 0) <> 1 THEN 'NEM_VIZSGALHATO'
            WHEN delivery_date IS NULL THEN 'REFERENCIAHONAP_HIANYZIK'
            WHEN afa_db = 0 THEN 'AUDIT_AFAIDOSZAK_HIANYZIK'
            WHEN afa_db > 1 THEN 'TOBB_AUDIT_AFAIDOSZAK'
            WHEN afa = date_trunc('month', delivery_date) THEN 'EGYEZIK'
            ELSE 'AFAIDOSZAK_JELZES' END
FROM par ORDER BY invoice_number
