-- NAV vs. books, amounts per invoice. $1 direction ('INBOUND'|'OUTBOUND'), $2 book key ('puazo'|'bizszam'),
-- $3..$4 period, $5 tolerance (HUF), $6 all journals, $7 journal codes ("3,7"). nav_audit_*: Migrations/v1.0.sql.
-- A voucher is one booked invoice when its lines carry one key and one partner tax number.
WITH biz AS (
    SELECT bizid, min(bizszam) AS bizszam, min(datum) AS datum, count(DISTINCT k) AS kulcs_db, min(k) AS k,
           min(CASE WHEN $2 = 'puazo' THEN puazo ELSE bizszam END) FILTER (k IS NOT NULL) AS szam,
           count(DISTINCT adokulcs) AS ado_db, min(adokulcs) AS adokulcs, min(partner_nev) AS partner_nev,
           sum(osszeg) AS brutto, COALESCE(sum(osszeg) FILTER (NOT afa), 0) AS netto,
           sum(osszeg) FILTER (osszeg > 0) AS poz, sum(osszeg) FILTER (osszeg < 0) AS neg,
           sum(osszeg) FILTER (osszeg > 0 AND NOT afa) AS poz_netto, sum(osszeg) FILTER (osszeg < 0 AND NOT afa) AS neg_netto
    FROM nav_audit_sorok($1, $2, $6, $7) GROUP BY bizid
),
-- NAV documents chained to the invoice they modify or cancel
nav AS (SELECT *, COALESCE(ko, k) AS lanc FROM nav_audit_szamlak($1)),
lanc AS (
    SELECT lanc, min(COALESCE(NULLIF(trim(original_invoice_number), ''), invoice_number)) AS szam,
           string_agg(invoice_number, ', ' ORDER BY id) AS szamok, min(partner_nev) AS partner_nev,
           count(DISTINCT partner_ado) AS ado_db, min(partner_ado) AS adoszam,
           bool_or(COALESCE(issue_date, delivery_date) BETWEEN $3 AND $4) AS idoszakban, bool_or(k = lanc) AS alap,
           bool_or(invoice_operation = 'STORNO' OR invoice_gross_amount_huf < 0) AS sztorno,
           sum(invoice_gross_amount_huf) AS brutto, sum(invoice_net_amount_huf) AS netto,
           sum(invoice_gross_amount_huf) FILTER (invoice_gross_amount_huf > 0) AS poz, sum(invoice_gross_amount_huf) FILTER (invoice_gross_amount_huf < 0) AS neg,
           sum(invoice_net_amount_huf) FILTER (invoice_gross_amount_huf > 0) AS poz_netto, sum(invoice_net_amount_huf) FILTER (invoice_gross_amount_huf < 0) AS neg_netto
    FROM nav GROUP BY lanc
),
-- booked invoices by chain: a key that is a NAV modification's own number joins its chain
konyv AS (
    SELECT lanc, min(szam) AS szam, string_agg(bizszam, ', ' ORDER BY bizszam) AS bizszamok, bool_or(datum BETWEEN $3 AND $4) AS idoszakban,
           count(DISTINCT adokulcs) AS ado_db, min(adokulcs) AS adokulcs, min(partner_nev) AS partner_nev,
           sum(brutto) AS brutto, sum(netto) AS netto, sum(poz) AS poz, sum(neg) AS neg, sum(poz_netto) AS poz_netto, sum(neg_netto) AS neg_netto
    FROM (SELECT *, COALESCE((SELECT min(nav.lanc) FROM nav WHERE nav.k = biz.k), k) AS lanc FROM biz WHERE kulcs_db = 1 AND ado_db <= 1)
    GROUP BY lanc
)
SELECT CASE
         WHEN k.lanc IS NULL THEN CASE WHEN NOT n.alap THEN 'NAV_HIVATKOZAS_ELLENORIZENDO'
                                       WHEN n.sztorno AND n.brutto = 0 AND n.netto = 0 THEN 'NAV_SZTORNO_NULLA' ELSE 'CSAK_NAV' END
         WHEN n.lanc IS NULL THEN CASE WHEN length(k.adokulcs) = 8 THEN 'CSAK_KONYVELES' ELSE 'NINCS_BELFOLDI_ADOSZAM' END
         WHEN NOT n.idoszakban THEN 'KONYVELES_IDOSZAKON_BELUL'
         WHEN NOT n.alap THEN 'NAV_HIVATKOZAS_ELLENORIZENDO'
         WHEN n.ado_db > 1 OR k.ado_db > 1 THEN 'PAROSITAS_ELLENORIZENDO'
         WHEN n.brutto IS NULL OR k.brutto IS NULL THEN 'BRUTTO_NEM_ELLENORIZHETO'
         WHEN n.sztorno AND (abs(n.brutto - k.brutto) > $5 OR abs(COALESCE(n.poz, 0) - COALESCE(k.poz, 0)) > $5
                             OR abs(COALESCE(n.neg, 0) - COALESCE(k.neg, 0)) > $5) THEN 'SZTORNO_OSSZEG_ELTERES'
         WHEN abs(n.brutto - k.brutto) > $5 THEN 'OSSZEG_ELTERES'
         WHEN abs(n.netto - k.netto) <= $5 THEN 'NETTO_BRUTTO_EGYEZIK'
         ELSE 'BRUTTO_EGYEZIK' END AS status,
       COALESCE(n.szam, k.szam) AS invoice_number, COALESCE(n.partner_nev, k.partner_nev) AS partner_name,
       COALESCE(n.adoszam, k.adokulcs) AS partner_tax_number, n.szamok AS nav_document_numbers, k.bizszamok AS audit_document_numbers,
       n.brutto AS nav_gross, k.brutto AS audit_gross, n.netto AS nav_net, k.netto AS audit_net,
       -- storno chains only: the positive and negative sides apart
       CASE WHEN n.sztorno THEN n.poz END AS nav_positive_gross, CASE WHEN n.sztorno THEN k.poz END AS audit_positive_gross,
       CASE WHEN n.sztorno THEN n.neg END AS nav_negative_gross, CASE WHEN n.sztorno THEN k.neg END AS audit_negative_gross,
       CASE WHEN n.sztorno THEN COALESCE(n.poz_netto, 0) - COALESCE(k.poz_netto, 0) END AS positive_net_difference,
       CASE WHEN n.sztorno THEN COALESCE(n.neg_netto, 0) - COALESCE(k.neg_netto, 0) END AS negative_net_difference,
       CAST(n.lanc IS NOT NULL AND k.lanc IS NOT NULL AND n.adoszam IS DISTINCT FROM k.adokulcs AS INTEGER) AS partner_not_verified
FROM lanc n FULL JOIN konyv k ON k.lanc = n.lanc
WHERE n.idoszakban OR k.idoszakban
UNION ALL
SELECT CASE WHEN kulcs_db = 0 THEN 'NINCS_KONYVELESI_SZAMLASZAM' ELSE 'TOBB_KONYVELESI_KULCS' END, szam, partner_nev, adokulcs,
       '', bizszam, NULL, brutto, NULL, netto, NULL, NULL, NULL, NULL, NULL, NULL, 0
FROM biz WHERE (kulcs_db <> 1 OR ado_db > 1) AND datum BETWEEN $3 AND $4
ORDER BY 2, 6
