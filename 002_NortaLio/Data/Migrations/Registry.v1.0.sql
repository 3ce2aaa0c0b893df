-- NortaLio company registry (registry.awdb), schema 1.0 (safe to run again)
CREATE SEQUENCE IF NOT EXISTS seq_registry_id;

CREATE TABLE IF NOT EXISTS registered_databases (
    id BIGINT PRIMARY KEY,
    file_name VARCHAR,
    company_name VARCHAR,
    tax_number VARCHAR,
    company_year VARCHAR,
    last_access TIMESTAMP
);

CREATE TABLE IF NOT EXISTS registry_version (
    version VARCHAR PRIMARY KEY,
    applied_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
);

INSERT INTO registry_version (version) VALUES ('1.0') ON CONFLICT DO NOTHING;
