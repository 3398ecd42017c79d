-- Navigation data the program queries (built into Flight.db beside this script at build time).
-- A few rows for the sample airports KPAO and KWVI, the alternate KMRY and the airspace around them.
CREATE TABLE tbl_airports (airport_identifier TEXT, airport_name TEXT, airport_ref_latitude REAL, airport_ref_longitude REAL);
INSERT INTO tbl_airports VALUES
 ('KPAO', 'PALO ALTO', 37.461111, -122.115),
 ('KWVI', 'WATSONVILLE MUNI', 36.935667, -121.789611),
 ('KMRY', 'MONTEREY RGNL', 36.587, -121.843),
 ('KSJC', 'NORMAN Y MINETA SAN JOSE INTL', 37.362597, -121.929022);

CREATE TABLE tbl_airport_communication (airport_identifier TEXT, communication_type TEXT, communication_frequency TEXT, frequency_units TEXT, service_indicator TEXT, callsign TEXT);
INSERT INTO tbl_airport_communication VALUES
 ('KPAO', 'ATI', '135.275', 'V', NULL, 'PALO ALTO'),
 ('KPAO', 'GND', '125.000', 'V', NULL, 'PALO ALTO'),
 ('KPAO', 'TWR', '118.600', 'V', NULL, 'PALO ALTO'),
 ('KPAO', 'APP', '120.100', 'V', NULL, 'NORCAL'),
 ('KPAO', 'UNI', '122.950', 'V', NULL, 'PALO ALTO'),
 ('KWVI', 'ATI', '124.425', 'V', NULL, 'WATSONVILLE'),
 ('KWVI', 'GND', '121.800', 'V', NULL, 'WATSONVILLE'),
 ('KWVI', 'TWR', '118.575', 'V', NULL, 'WATSONVILLE'),
 ('KWVI', 'APP', '127.950', 'V', NULL, 'NORCAL'),
 ('KWVI', 'DEP', '127.950', 'V', NULL, 'NORCAL'),
 ('KMRY', 'ATI', '119.250', 'V', NULL, 'MONTEREY'),
 ('KMRY', 'GND', '121.900', 'V', NULL, 'MONTEREY'),
 ('KMRY', 'TWR', '118.400', 'V', NULL, 'MONTEREY'),
 ('KMRY', 'TWR', '119.700', 'V', 'S', 'MONTEREY'),
 ('KMRY', 'APP', '133.000', 'V', NULL, 'MONTEREY');

-- Centre airspace outlines, one row a corner in order.
CREATE TABLE tbl_center_boundaries (airspace_name TEXT, latitude REAL, longitude REAL, frequency REAL, callsign TEXT);
INSERT INTO tbl_center_boundaries VALUES
 ('KZOA', 38.5, -123.5, 133.5, 'OAKLAND CENTER'),
 ('KZOA', 38.5, -120.5, 133.5, 'OAKLAND CENTER'),
 ('KZOA', 36.0, -120.5, 133.5, 'OAKLAND CENTER'),
 ('KZOA', 36.0, -123.5, 133.5, 'OAKLAND CENTER'),
 ('KZLA', 36.0, -123.5, 135.5, 'LOS ANGELES CENTER'),
 ('KZLA', 36.0, -117.0, 135.5, 'LOS ANGELES CENTER'),
 ('KZLA', 33.0, -117.0, 135.5, 'LOS ANGELES CENTER'),
 ('KZLA', 33.0, -121.0, 135.5, 'LOS ANGELES CENTER');

CREATE TABLE tbl_enroute_communication (fir_rdo_ident TEXT, callsign TEXT, remote_name TEXT, communication_frequency REAL, area_code TEXT, latitude REAL, longitude REAL, frequency_units TEXT, communication_type TEXT);
INSERT INTO tbl_enroute_communication VALUES
 ('KZOA', 'OAKLAND CENTER', 'SAN JOSE', 133.5, 'USA', 37.3747, -121.9447, 'V', 'ACC'),
 ('KZLA', 'LOS ANGELES CENTER', 'PASO ROBLES', 135.5, 'USA', 35.6725, -120.6271, 'V', 'ACC'),
 ('KZMP', 'MINNEAPOLIS CENTER', 'ABERDEEN', 125.25, 'USA', 45.4491, -98.4218, 'V', 'ACC');

-- Flight information regions, one row a corner in order; KZMP lies beyond every centre outline above.
CREATE TABLE tbl_fir_uir (fir_uir_identifier TEXT, fir_uir_address TEXT, fir_uir_indicator TEXT, fir_uir_latitude REAL, fir_uir_longitude REAL, seqno INTEGER);
INSERT INTO tbl_fir_uir VALUES
 ('KZOA', 'KZOA', 'F', 38.5, -123.5, 10),
 ('KZOA', 'KZOA', 'F', 38.5, -120.5, 20),
 ('KZOA', 'KZOA', 'F', 36.0, -120.5, 30),
 ('KZOA', 'KZOA', 'F', 36.0, -123.5, 40),
 ('KZMP', 'KZMP', 'F', 49.0, -104.0, 10),
 ('KZMP', 'KZMP', 'F', 49.0, -89.0, 20),
 ('KZMP', 'KZMP', 'F', 43.0, -89.0, 30),
 ('KZMP', 'KZMP', 'F', 43.0, -104.0, 40);
