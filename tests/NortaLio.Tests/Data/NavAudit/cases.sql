-- Cases the sample lacks, added to a copy of the NAV audit company (NavAuditTests): a storno, a rounding, a VAT group member.
INSERT INTO nav_invoice (invoice_direction, tax_number, supplier_tax_number, invoice_number, original_invoice_number, invoice_operation, issue_date, delivery_date, customer_tax_number, customer_group_member_tax_number, currency_code, exchange_rate, invoice_gross_amount, invoice_gross_amount_huf, invoice_net_amount_huf) VALUES
('OUTBOUND', '25318744', '25318744', 'INV-2024-008', 'INV-2024-001', 'STORNO', '2024-12-15', '2024-12-15', '11483928', NULL, 'HUF', 1, -1079500, -1079500, -850000),
('OUTBOUND', '25318744', '25318744', 'INV-2024-009', NULL, 'CREATE', '2024-12-20', '2024-12-20', '11483928', NULL, 'HUF', 1, 100, 100, 100),
('OUTBOUND', '25318744', '25318744', 'INV-2024-010', NULL, 'CREATE', '2024-12-20', '2024-12-20', '11483928', NULL, 'HUF', 1, 1000, 1000, 1000),
('OUTBOUND', '25318744', '25318744', 'INV-2024-011', 'INV-2024-010', 'STORNO', '2024-12-21', '2024-12-21', '11483928', NULL, 'HUF', 1, -1000, -1000, -1000),
('OUTBOUND', '25318744', '25318744', 'INV-2024-012', NULL, 'CREATE', '2024-12-21', '2024-12-21', '44444444', '11483928', 'EUR', 400, 100, 40000, 40000),
('OUTBOUND', '25318744', '25318744', 'INV-2024-013', NULL, 'CREATE', '2024-12-22', '2024-12-22', '11483928', NULL, 'EUR', 400, 100, 40000, 40000),
('OUTBOUND', '25318744', '25318744', 'INV-2025-002', NULL, 'CREATE', '2025-01-02', '2025-01-02', '11483928', NULL, 'HUF', 1, 500, 500, 500);
INSERT INTO auditxml_bizonylatok (bizid, naplo, bizszam, datum) VALUES (90, 1, 'VSZ-2024-090', '2024-12-15'), (91, 1, 'VSZ-2024-091', '2024-12-20'),
(92, 1, 'VSZ-2024-092', '2024-12-31'), (93, 1, 'VSZ-2024-093', '2024-12-21'), (94, 1, 'VSZ-2024-094', '2024-12-22');
INSERT INTO auditxml_tetelek (bizid, tetid, tszamla, kszamla, osszeg, devosszeg, devnem, partner, puazo, teljdatum, afaev, afahonap) VALUES
(90, 90, '311', '911', -850000, NULL, NULL, 'V001', 'INV-2024-001', NULL, NULL, NULL),
(91, 91, '311', '911', 90, NULL, NULL, 'V001', 'INV-2024-009', '2024-12-22', NULL, NULL), (91, 92, '311', '467', 10, NULL, NULL, 'V001', NULL, '2024-12-22', 2024, 12),
(92, 93, '311', '911', 500, NULL, NULL, 'V001', 'INV-2025-002', '2024-12-31', NULL, NULL),
(93, 94, '311', '911', 40000, 100, 'EUR', 'V001', 'INV-2024-012', '2024-12-21', NULL, NULL),
(94, 95, '311', '911', 40000.4, 100, 'EUR', 'V001', 'INV-2024-013', '2024-12-22', NULL, NULL);
