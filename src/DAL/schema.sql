-- Tables of the incident reporter that the Dynamics integration reads and writes.
-- Status columns hold the integer values of the enums in src/DAL/Models/Enums.cs.
CREATE TABLE organisations (
    id serial PRIMARY KEY,
    name text NOT NULL
);

CREATE TABLE incidents (
    id serial PRIMARY KEY,
    organisation_id int NOT NULL REFERENCES organisations (id),
    incident_uid text NOT NULL,
    incident_description text,
    incident_status int,
    image_count int NOT NULL DEFAULT 0,
    video_count int NOT NULL DEFAULT 0,
    audio_count int NOT NULL DEFAULT 0
);

CREATE TABLE incident_attachments (
    id serial PRIMARY KEY,
    incident_id int NOT NULL REFERENCES incidents (id),
    media_url text NOT NULL
);

CREATE TABLE integrations (
    id serial PRIMARY KEY,
    organisation_id int NOT NULL REFERENCES organisations (id),
    status int NOT NULL DEFAULT 0,
    remarks text
);

CREATE TABLE integration_settings (
    id serial PRIMARY KEY,
    integration_id int NOT NULL REFERENCES integrations (id),
    key_name text NOT NULL,
    key_value text
);

CREATE TABLE incident_sync_history (
    id serial PRIMARY KEY,
    integration_id int REFERENCES integrations (id),
    incident_id int NOT NULL REFERENCES incidents (id),
    sync_status int NOT NULL,
    external_id text,
    created_at timestamp NOT NULL DEFAULT now()
);
