-- Tables of the homepage database that DatabaseSessionService uses. Times are UTC.
CREATE TABLE IF NOT EXISTS accounts (
    user_id VARCHAR(30) NOT NULL PRIMARY KEY,
    password_hash VARCHAR(255) NOT NULL,
    name VARCHAR(100) NOT NULL,
    email VARCHAR(255) NOT NULL,
    created_at DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS login_sessions (
    token CHAR(64) NOT NULL PRIMARY KEY,
    user_id VARCHAR(30) NOT NULL,
    machine_name VARCHAR(255) NOT NULL,
    created_at DATETIME NOT NULL,
    expires_at DATETIME NOT NULL,
    FOREIGN KEY (user_id) REFERENCES accounts (user_id)
);

CREATE TABLE IF NOT EXISTS licenses (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    user_id VARCHAR(30) NOT NULL,
    name VARCHAR(100) NOT NULL,
    starts_at DATETIME NOT NULL,
    expires_at DATETIME NOT NULL,
    FOREIGN KEY (user_id) REFERENCES accounts (user_id)
);

CREATE TABLE IF NOT EXISTS store_service_tickets (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ticket TEXT NOT NULL,
    expires_at DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS store_links (
    user_id VARCHAR(30) NOT NULL PRIMARY KEY,
    collections_id TEXT NOT NULL,
    linked_at DATETIME NOT NULL,
    FOREIGN KEY (user_id) REFERENCES accounts (user_id)
);
