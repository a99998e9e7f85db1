-- Stand-in for the Oracle package CS_LISPARAM_PKG, as the PostgreSQL schema cs_lisparam_pkg: a list
-- is a number, and its named values are rows of cs_lisparam_pkg.parametros, each in the column of
-- its type. A boolean travels as the number 1 or 0, and a ROWID as text. It can be loaded again.
CREATE SCHEMA IF NOT EXISTS cs_lisparam_pkg;

CREATE SEQUENCE IF NOT EXISTS cs_lisparam_pkg.listas;

CREATE TABLE IF NOT EXISTS cs_lisparam_pkg.parametros (
    lista numeric NOT NULL,
    nombre text NOT NULL,
    numero numeric,
    texto text,
    fecha timestamp,
    PRIMARY KEY (lista, nombre)
);

CREATE OR REPLACE FUNCTION cs_lisparam_pkg.crea_lisparam() RETURNS numeric
LANGUAGE sql AS $$ SELECT nextval('cs_lisparam_pkg.listas')::numeric $$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.poner(p_lista numeric, p_nombre text, p_numero numeric, p_texto text, p_fecha timestamp)
LANGUAGE sql AS $$
    INSERT INTO cs_lisparam_pkg.parametros (lista, nombre, numero, texto, fecha)
    VALUES (p_lista, p_nombre, p_numero, p_texto, p_fecha)
    ON CONFLICT (lista, nombre) DO UPDATE SET numero = EXCLUDED.numero, texto = EXCLUDED.texto, fecha = EXCLUDED.fecha
$$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.pon_param_num(p_lista numeric, p_nombre text, p_valor numeric)
LANGUAGE sql AS $$ CALL cs_lisparam_pkg.poner(p_lista, p_nombre, p_valor, NULL, NULL) $$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.pon_param_car(p_lista numeric, p_nombre text, p_valor text)
LANGUAGE sql AS $$ CALL cs_lisparam_pkg.poner(p_lista, p_nombre, NULL, p_valor, NULL) $$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.pon_param_fec(p_lista numeric, p_nombre text, p_valor timestamp)
LANGUAGE sql AS $$ CALL cs_lisparam_pkg.poner(p_lista, p_nombre, NULL, NULL, p_valor) $$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.pon_param_rowid(p_lista numeric, p_nombre text, p_valor text)
LANGUAGE sql AS $$ CALL cs_lisparam_pkg.poner(p_lista, p_nombre, NULL, p_valor, NULL) $$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.pon_param_bool(p_lista numeric, p_nombre text, p_valor numeric)
LANGUAGE sql AS $$ CALL cs_lisparam_pkg.poner(p_lista, p_nombre, p_valor, NULL, NULL) $$;

-- A name that the list lacks gives NULL.
CREATE OR REPLACE FUNCTION cs_lisparam_pkg.dame_param_num(p_lista numeric, p_nombre text) RETURNS numeric
LANGUAGE sql AS $$ SELECT numero FROM cs_lisparam_pkg.parametros WHERE lista = p_lista AND nombre = p_nombre $$;

CREATE OR REPLACE FUNCTION cs_lisparam_pkg.dame_param_car(p_lista numeric, p_nombre text) RETURNS text
LANGUAGE sql AS $$ SELECT texto FROM cs_lisparam_pkg.parametros WHERE lista = p_lista AND nombre = p_nombre $$;

CREATE OR REPLACE FUNCTION cs_lisparam_pkg.dame_param_fec(p_lista numeric, p_nombre text) RETURNS timestamp
LANGUAGE sql AS $$ SELECT fecha FROM cs_lisparam_pkg.parametros WHERE lista = p_lista AND nombre = p_nombre $$;

CREATE OR REPLACE FUNCTION cs_lisparam_pkg.dame_param_rowid(p_lista numeric, p_nombre text) RETURNS text
LANGUAGE sql AS $$ SELECT texto FROM cs_lisparam_pkg.parametros WHERE lista = p_lista AND nombre = p_nombre $$;

CREATE OR REPLACE FUNCTION cs_lisparam_pkg.dame_param_bool(p_lista numeric, p_nombre text) RETURNS numeric
LANGUAGE sql AS $$ SELECT numero FROM cs_lisparam_pkg.parametros WHERE lista = p_lista AND nombre = p_nombre $$;

CREATE OR REPLACE PROCEDURE cs_lisparam_pkg.borra_lisparam(p_lista numeric)
LANGUAGE sql AS $$ DELETE FROM cs_lisparam_pkg.parametros WHERE lista = p_lista $$;
