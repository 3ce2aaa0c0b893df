-- Numbering gaps of the outgoing NAV documents, per issuer and series (the number up to its trailing digits).
-- $1..$2 period. Rows: LEFEDETTSEG (a series, or one document that fits no series), LYUK (a missing range),
-- BETOLTOTT (a loaded document to note). Counts that may exceed BIGINT come as text.
WITH nav AS (
    SELECT id, trim(invoice_number) AS szam, invoice_operation AS muvelet, NULLIF(trim(supplier_tax_number), '') AS kibocsato,
           -- an unparsable issue date is stored as 0001-01-01
           CASE WHEN issue_date > DATE '1900-01-01' THEN issue_date ELSE delivery_date END AS datum,
           regexp_extract(trim(invoice_number), '[0-9]+$') AS jegyek
    FROM nav_invoice WHERE invoice_direction = 'OUTBOUND'
),
sz AS (
    SELECT *, left(szam, length(szam) - length(jegyek)) AS elotag,
           nav_audit_norm(left(szam, length(szam) - length(jegyek))) AS sorozat,
           TRY_CAST(jegyek AS HUGEINT) AS sorszam, datum BETWEEN $1 AND $2 AS idoszakban
    FROM nav WHERE kibocsato IS NOT NULL AND jegyek <> '' AND length(jegyek) <= 38
),
sorozat AS (
    SELECT kibocsato, sorozat, min(elotag) AS elotag, min(length(jegyek)) AS szel,
           CASE WHEN NOT bool_or(jegyek LIKE '0%' AND length(jegyek) > 1) THEN 'TERMESZETES'
                WHEN count(DISTINCT length(jegyek)) = 1 THEN 'NULLAKITOLTES' ELSE 'BIZONYTALAN' END AS forma,
           min(sorszam) FILTER (idoszakban) AS tol, max(sorszam) FILTER (idoszakban) AS ig
    FROM sz GROUP BY ALL HAVING bool_or(idoszakban)
),
-- the documents of each series whose serial falls in the period's range, whatever their date
tag AS (
    SELECT s.*, r.forma, r.szel, r.elotag AS r_elotag, count(DISTINCT s.szam) OVER w AS irasmod, count(*) OVER w - count(DISTINCT s.szam) OVER w AS ismetles
    FROM sz s JOIN sorozat r USING (kibocsato, sorozat) WHERE s.sorszam BETWEEN r.tol AND r.ig
    WINDOW w AS (PARTITION BY s.kibocsato, s.sorozat, s.sorszam)
),
lyuk AS (
    SELECT *, kovetkezo - sorszam - 1 AS meret FROM (
        SELECT kibocsato, sorozat, r_elotag, forma, szel, sorszam, min(szam) AS elozo,
               lead(sorszam) OVER w AS kovetkezo, lead(min(szam)) OVER w AS kovetkezo_szam
        FROM tag GROUP BY kibocsato, sorozat, r_elotag, forma, szel, sorszam WINDOW w AS (PARTITION BY kibocsato, sorozat ORDER BY sorszam))
    WHERE kovetkezo - sorszam > 1
)
SELECT 'LEFEDETTSEG' AS row_kind,
       CASE WHEN count(DISTINCT t.sorszam) = 1 THEN 'EGYETLEN_SORSZAM' WHEN min(t.forma) = 'BIZONYTALAN' THEN 'VEGYES_NULLAKITOLTES'
            ELSE 'SOROZAT_LEFEDETTSEG' END AS status,
       t.kibocsato AS issuer_tax_number, min(t.r_elotag) AS series_prefix, min(t.forma) AS serial_format, min(t.szel) AS minimum_width,
       arg_min(t.szam, t.sorszam) FILTER (t.idoszakban) AS period_first_invoice, arg_max(t.szam, t.sorszam) FILTER (t.idoszakban) AS period_last_invoice,
       count(*) FILTER (t.idoszakban) AS invoice_count_in_period, count(DISTINCT t.sorszam) FILTER (t.idoszakban) AS serial_count_in_period,
       count(*) FILTER (t.idoszakban AND t.muvelet = 'CREATE') AS original_count, count(*) FILTER (t.idoszakban AND t.muvelet = 'STORNO') AS storno_count,
       count(*) FILTER (t.idoszakban AND t.muvelet = 'MODIFY') AS modify_count,
       (SELECT count(*) FROM lyuk l WHERE l.kibocsato = t.kibocsato AND l.sorozat = t.sorozat) AS gap_range_count,
       CAST((SELECT COALESCE(sum(meret), 0) FROM lyuk l WHERE l.kibocsato = t.kibocsato AND l.sorozat = t.sorozat) AS VARCHAR) AS missing_serial_count,
       count(*) FILTER (NOT t.idoszakban) AS outside_period_count, count(*) FILTER (t.datum IS NULL) AS undated_count,
       count(DISTINCT t.sorszam) FILTER (t.irasmod > 1) AS spelling_collisions, count(DISTINCT t.sorszam) FILTER (t.ismetles > 0) AS repeated_serials,
       min(t.datum) FILTER (t.idoszakban) AS first_observed_date, max(t.datum) FILTER (t.idoszakban) AS last_observed_date
FROM tag t GROUP BY t.kibocsato, t.sorozat
UNION ALL BY NAME
SELECT 'LYUK' AS row_kind, 'SORSZAM_LYUK' AS status, kibocsato AS issuer_tax_number, r_elotag AS series_prefix, forma AS serial_format,
       r_elotag || CASE WHEN forma = 'NULLAKITOLTES' THEN lpad(CAST(sorszam + 1 AS VARCHAR), CAST(szel AS INTEGER), '0') ELSE CAST(sorszam + 1 AS VARCHAR) END AS range_first_invoice,
       r_elotag || CASE WHEN forma = 'NULLAKITOLTES' THEN lpad(CAST(kovetkezo - 1 AS VARCHAR), CAST(szel AS INTEGER), '0') ELSE CAST(kovetkezo - 1 AS VARCHAR) END AS range_last_invoice,
       CAST(meret AS VARCHAR) AS range_size, elozo AS previous_invoice, kovetkezo_szam AS next_invoice
FROM lyuk
UNION ALL BY NAME
SELECT 'BETOLTOTT' AS row_kind,
       CASE WHEN ismetles > 0 THEN 'ISMETELT_SZAMLASZAM' WHEN irasmod > 1 THEN 'DUPLIKALT_NORMALIZALT_SORSZAM'
            WHEN datum IS NULL THEN 'ISMERETLEN_DATUMMAL_BETOLTVE' ELSE 'IDOSZAKON_KIVUL_BETOLTVE' END AS status,
       kibocsato AS issuer_tax_number, r_elotag AS series_prefix, forma AS serial_format, id AS nav_id, szam AS observed_invoice,
       -- only a document outside the period adds to the examined count
       CASE WHEN NOT idoszakban THEN datum END AS observed_invoice_date, datum AS first_observed_date, datum AS last_observed_date
FROM tag WHERE ismetles > 0 OR irasmod > 1 OR idoszakban IS NOT TRUE
UNION ALL BY NAME
SELECT 'LEFEDETTSEG' AS row_kind,
       CASE WHEN kibocsato IS NULL THEN 'HIANYZO_KIBOCSATO_ADOSZAM' WHEN jegyek = '' THEN 'NEM_SZAMVEGU_SZAMLASZAM'
            WHEN length(jegyek) > 38 THEN 'NEM_ABRAZOLHATO_SORSZAM' ELSE 'HIANYZO_DATUM' END AS status,
       kibocsato AS issuer_tax_number, id AS nav_id, szam AS observed_invoice, datum AS observed_invoice_date
FROM nav n
WHERE (kibocsato IS NULL OR jegyek = '' OR length(jegyek) > 38) AND (datum IS NULL OR datum BETWEEN $1 AND $2)
   OR datum IS NULL AND NOT EXISTS (SELECT 1 FROM tag WHERE tag.id = n.id)
ORDER BY issuer_tax_number, series_prefix, row_kind DESC, range_first_invoice, observed_invoice
