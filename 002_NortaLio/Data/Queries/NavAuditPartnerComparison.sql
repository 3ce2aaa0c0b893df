-- NAV vs. books, partner tax number per NAV document. $1 direction, $2 book key ('puazo'|'bizszam'), $3..$4 period,
-- $5 gross tolerance (HUF) that picks one of several vouchers, $6 all journals, $7 journal codes ("3,7"). nav_audit_*: Migrations/v1.0.sql.
WITH nav AS (SELECT * FROM nav_audit_szamlak($1) WHERE COALESCE(issue_date, delivery_date) BETWEEN $3 AND $4),
sor AS (SELECT * FROM nav_audit_sorok($1, $2, $6, $7)),
-- of several vouchers the one whose gross is within the tolerance
valaszt AS (
    SELECT *, count(*) OVER w AS db, count(*) FILTER (ok) OVER w AS ok_db
    FROM (SELECT j.*, abs(b.brutto - n.invoice_gross_amount_huf) <= $5 AS ok
          FROM nav_audit_parok($1, $2, $6, $7) j JOIN nav n USING (id) JOIN (SELECT bizid, sum(osszeg) AS brutto FROM sor GROUP BY bizid) b USING (bizid))
    WINDOW w AS (PARTITION BY id)
),
konyv AS (
    SELECT j.id, count(DISTINCT j.bizid) AS biz_db, bool_and(j.direkt) AS direkt, count(*) AS sor_db,
           count(DISTINCT NULLIF(trim(s.partner), '')) AS partner_db, count(*) FILTER (s.szttetid IS NOT NULL OR s.osszeg < 0) AS sztorno_db,
           string_agg(s.bizid || '/' || s.tetid, ', ' ORDER BY s.bizid, s.tetid) AS sorok,
           string_agg(DISTINCT s.bizszam, ', ') AS bizszam, string_agg(DISTINCT s.naplo_nev, ', ') AS naplo,
           min(s.partner) AS partner, min(s.partner_nev) AS partner_nev, min(s.adoszam) AS adoszam, min(s.euadoszam) AS euadoszam,
           min(s.adokulcs) AS adokulcs, min(s.datum) AS datum, count(DISTINCT s.teljdatum) AS telj_db, min(s.teljdatum) AS telj,
           sum(s.osszeg) AS brutto, bool_or(nav_audit_norm(s.bizszam) = n.k) AS sajat
    FROM valaszt j JOIN sor s USING (bizid) JOIN nav n USING (id)
    WHERE j.db = 1 OR j.ok_db <> 1 OR j.ok
    GROUP BY j.id
),
par AS (
    SELECT n.*, a.* EXCLUDE (id, partner_nev, adoszam), a.partner_nev AS konyv_partner, a.adoszam AS konyv_ado,
           abs(n.invoice_gross_amount_huf - a.brutto) <= $5 AS osszeg_ok, a.telj_db = 1 AND a.telj = n.delivery_date AS telj_ok
    FROM nav n LEFT JOIN konyv a ON a.id = n.id
)
SELECT id, invoice_number, original_invoice_number, invoice_operation, partner_nev, partner_ado, csoport,
       bizszam, naplo, partner, konyv_partner, konyv_ado, euadoszam, adokulcs, issue_date, delivery_date, datum, telj,
       invoice_gross_amount_huf, brutto, osszeg_ok, telj_ok, issue_date = datum, sor_db, partner_db, sztorno_db,
       CASE WHEN NOT azon THEN 'NAV_AZONOSITO_ELLENORIZENDO'
            WHEN biz_db IS NULL THEN 'NINCS_KONYVELESI_PAR'
            WHEN biz_db > 1 THEN 'NEM_EGYERTELMU_PAR'
            WHEN COALESCE(partner_ado, '') = '' THEN 'NAV_ADOSZAM_HIANYZIK'
            WHEN partner_db = 0 THEN 'NINCS_AKTIV_PARTNER'
            WHEN partner_db > 1 THEN 'TOBB_AKTIV_PARTNER'
            WHEN length(adokulcs) IS DISTINCT FROM 8 THEN 'AUDIT_ADOSZAM_NEM_AZONOSITHATO'
            WHEN NOT direkt AND NOT COALESCE(osszeg_ok OR telj_ok, FALSE) THEN 'GYENGE_PAROSITAS'
            WHEN adokulcs = partner_ado THEN 'EGYEZIK'
            WHEN adokulcs = csoport THEN 'CSOPORTTAG_EGYEZIK'
            ELSE 'ADOSZAM_ELTERES' END,
       sorok, direkt, sajat
FROM par ORDER BY invoice_number
