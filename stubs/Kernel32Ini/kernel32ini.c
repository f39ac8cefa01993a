/*
 * Stands in for the Win32 private-profile (INI file) functions of kernel32.dll:
 * GetPrivateProfileString, GetPrivateProfileSectionNames, GetPrivateProfileSection and
 * WritePrivateProfileString, with their Windows behaviour (case-insensitive sections and
 * keys, default for a missing key, NULL section/key lists names, NULL value deletes a key,
 * NULL key deletes a section, size-1/size-2 on truncation).
 * Mono maps "kernel32" to this library through the dllmap line in each program's .config.
 * Paths may use '\' and any letter case, as on Windows.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <dirent.h>
#include <sys/stat.h>

typedef struct { char **v; int n, cap; int crlf; } lines_t;

static void add_line(lines_t *l, const char *s, size_t len)
{
    if (l->n == l->cap) {
        l->cap = l->cap ? l->cap * 2 : 32;
        l->v = realloc(l->v, l->cap * sizeof(char *));
    }
    l->v[l->n] = malloc(len + 1);
    memcpy(l->v[l->n], s, len);
    l->v[l->n][len] = 0;
    l->n++;
}

static void free_lines(lines_t *l)
{
    for (int i = 0; i < l->n; i++) free(l->v[i]);
    free(l->v);
}

/* Turns '\' into '/' and finds each missing path part by a case-insensitive match. */
static char *map_path(const char *in)
{
    size_t len = strlen(in);
    char *p = malloc(len + 2);
    for (size_t i = 0; i <= len; i++) p[i] = in[i] == '\\' ? '/' : in[i];
    struct stat st;
    if (stat(p, &st) == 0) return p;
    char *out = malloc(len + 2);
    out[0] = 0;
    char *save = NULL, *tok;
    if (p[0] == '/') strcpy(out, "/");
    char *work = strdup(p);
    for (tok = strtok_r(work, "/", &save); tok; tok = strtok_r(NULL, "/", &save)) {
        size_t ol = strlen(out);
        char *dirpath = ol ? strdup(out) : strdup(".");
        if (ol && out[ol - 1] != '/') strcat(out, "/");
        char *found = NULL;
        DIR *d = opendir(dirpath);
        if (d) {
            struct dirent *e;
            while ((e = readdir(d)) != NULL) {
                if (strcmp(e->d_name, tok) == 0) { found = strdup(e->d_name); break; }
                if (!found && strcasecmp(e->d_name, tok) == 0) found = strdup(e->d_name);
            }
            closedir(d);
        }
        strcat(out, found ? found : tok);
        free(found);
        free(dirpath);
    }
    free(work);
    free(p);
    return out;
}

static int read_lines(const char *path, lines_t *l)
{
    memset(l, 0, sizeof(*l));
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(size + 1);
    size_t got = fread(buf, 1, size, f);
    fclose(f);
    buf[got] = 0;
    char *s = buf;
    if (got >= 3 && (unsigned char)s[0] == 0xEF && (unsigned char)s[1] == 0xBB && (unsigned char)s[2] == 0xBF)
        s += 3;
    l->crlf = strstr(s, "\r\n") != NULL;
    while (*s) {
        char *e = strchr(s, '\n');
        size_t len = e ? (size_t)(e - s) : strlen(s);
        size_t cut = len;
        if (cut && s[cut - 1] == '\r') cut--;
        add_line(l, s, cut);
        if (!e) break;
        s = e + 1;
    }
    free(buf);
    return 1;
}

/* Trims blanks in place and returns the start. */
static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    size_t n = strlen(s);
    while (n && isspace((unsigned char)s[n - 1])) s[--n] = 0;
    return s;
}

/* Section name of a "[name]" line into out, or 0 if the line is not a header. */
static int section_of(const char *line, char *out, size_t outsz)
{
    while (isspace((unsigned char)*line)) line++;
    if (*line != '[') return 0;
    const char *e = strchr(line, ']');
    size_t n = e ? (size_t)(e - line - 1) : strlen(line + 1);
    if (n >= outsz) n = outsz - 1;
    memcpy(out, line + 1, n);
    out[n] = 0;
    char *t = trim(out);
    memmove(out, t, strlen(t) + 1);
    return 1;
}

static int is_entry(const char *line)
{
    while (isspace((unsigned char)*line)) line++;
    return *line && *line != ';' && *line != '[';
}

/* Key of an entry line into out. */
static void key_of(const char *line, char *out, size_t outsz)
{
    const char *e = strchr(line, '=');
    size_t n = e ? (size_t)(e - line) : strlen(line);
    if (n >= outsz) n = outsz - 1;
    memcpy(out, line, n);
    out[n] = 0;
    char *t = trim(out);
    memmove(out, t, strlen(t) + 1);
}

/* Index of the header line of a section, or -1. */
static int find_section(lines_t *l, const char *section)
{
    char name[1024];
    for (int i = 0; i < l->n; i++)
        if (section_of(l->v[i], name, sizeof name) && strcasecmp(name, section) == 0) return i;
    return -1;
}

/* Index of the entry line of key in the section starting at header line h, or -1. */
static int find_key(lines_t *l, int h, const char *key)
{
    char name[1024];
    for (int i = h + 1; i < l->n; i++) {
        if (section_of(l->v[i], name, sizeof name)) break;
        if (!is_entry(l->v[i])) continue;
        key_of(l->v[i], name, sizeof name);
        if (strcasecmp(name, key) == 0) return i;
    }
    return -1;
}

/* Copies a list of strings, each null-terminated, plus a final null; size-2 when cut. */
typedef struct { char *buf; int size; int pos; int cut; } list_t;

static void list_add(list_t *o, const char *s)
{
    if (o->cut) return;
    size_t n = strlen(s);
    if (o->pos + (int)n + 2 > o->size) {
        int room = o->size - 2 - o->pos;
        if (room > 0) { memcpy(o->buf + o->pos, s, room); o->pos += room; }
        if (o->size >= 2) { o->buf[o->size - 2] = 0; o->buf[o->size - 1] = 0; }
        o->pos = o->size > 2 ? o->size - 2 : 0;
        o->cut = 1;
        return;
    }
    memcpy(o->buf + o->pos, s, n + 1);
    o->pos += n + 1;
}

static int list_end(list_t *o)
{
    if (o->size <= 0) return 0;
    if (o->cut) return o->size >= 2 ? o->size - 2 : 0;
    o->buf[o->pos] = 0;
    if (o->pos == 0 && o->size > 1) o->buf[1] = 0;
    return o->pos;
}

static int copy_value(const char *v, char *buf, int size)
{
    if (!buf || size <= 0) return 0;
    int n = (int)strlen(v);
    if (n > size - 1) {
        memcpy(buf, v, size - 1);
        buf[size - 1] = 0;
        return size - 1;
    }
    memcpy(buf, v, n + 1);
    return n;
}

int GetPrivateProfileSectionNames(char *buf, int size, const char *file)
{
    lines_t l;
    list_t o = { buf, size, 0, 0 };
    char *path = map_path(file);
    char name[1024];
    if (read_lines(path, &l)) {
        for (int i = 0; i < l.n; i++)
            if (section_of(l.v[i], name, sizeof name)) list_add(&o, name);
        free_lines(&l);
    }
    free(path);
    return list_end(&o);
}

int GetPrivateProfileSection(const char *section, char *buf, int size, const char *file)
{
    lines_t l;
    list_t o = { buf, size, 0, 0 };
    char *path = map_path(file);
    char name[1024];
    if (section && read_lines(path, &l)) {
        int h = find_section(&l, section);
        for (int i = h + 1; h >= 0 && i < l.n; i++) {
            if (section_of(l.v[i], name, sizeof name)) break;
            if (!is_entry(l.v[i])) continue;
            char *t = strdup(l.v[i]);
            list_add(&o, trim(t));
            free(t);
        }
        free_lines(&l);
    }
    free(path);
    return list_end(&o);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buf, int size, const char *file)
{
    lines_t l;
    char *path = map_path(file);
    char name[1024];
    int have = read_lines(path, &l);
    free(path);
    if (!section || !key) {
        list_t o = { buf, size, 0, 0 };
        if (have) {
            if (!section) {
                for (int i = 0; i < l.n; i++)
                    if (section_of(l.v[i], name, sizeof name)) list_add(&o, name);
            } else {
                int h = find_section(&l, section);
                for (int i = h + 1; h >= 0 && i < l.n; i++) {
                    if (section_of(l.v[i], name, sizeof name)) break;
                    if (!is_entry(l.v[i])) continue;
                    key_of(l.v[i], name, sizeof name);
                    list_add(&o, name);
                }
            }
            free_lines(&l);
        }
        return list_end(&o);
    }
    int k = -1;
    if (have) {
        int h = find_section(&l, section);
        if (h >= 0) k = find_key(&l, h, key);
    }
    int r;
    if (k >= 0) {
        char *eq = strchr(l.v[k], '=');
        char *v = strdup(eq ? eq + 1 : "");
        char *t = trim(v);
        size_t n = strlen(t);
        if (n >= 2 && (t[0] == '"' || t[0] == '\'') && t[n - 1] == t[0]) { t[n - 1] = 0; t++; }
        r = copy_value(t, buf, size);
        free(v);
    } else {
        char *d = strdup(def ? def : "");
        size_t n = strlen(d);
        while (n && d[n - 1] == ' ') d[--n] = 0;
        r = copy_value(d, buf, size);
        free(d);
    }
    if (have) free_lines(&l);
    return r;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    if (!section || !file) return 0;
    lines_t l;
    char *path = map_path(file);
    int have = read_lines(path, &l);
    if (!have) {
        if (!key || !value) { free(path); return 1; }
        memset(&l, 0, sizeof l);
        l.crlf = 1;
    }
    int h = find_section(&l, section);
    char *entry = NULL;
    if (key && value) {
        entry = malloc(strlen(key) + strlen(value) + 2);
        sprintf(entry, "%s=%s", key, value);
    }
    if (!key) {
        if (h >= 0) {
            int e = h + 1;
            char name[1024];
            while (e < l.n && !section_of(l.v[e], name, sizeof name)) e++;
            for (int i = h; i < e; i++) free(l.v[i]);
            memmove(l.v + h, l.v + e, (l.n - e) * sizeof(char *));
            l.n -= e - h;
        }
    } else if (h < 0) {
        if (value) {
            if (l.n && l.v[l.n - 1][0]) add_line(&l, "", 0);
            char *hdr = malloc(strlen(section) + 3);
            sprintf(hdr, "[%s]", section);
            add_line(&l, hdr, strlen(hdr));
            add_line(&l, entry, strlen(entry));
            free(hdr);
        }
    } else {
        int k = find_key(&l, h, key);
        if (k >= 0 && !value) {
            free(l.v[k]);
            memmove(l.v + k, l.v + k + 1, (l.n - k - 1) * sizeof(char *));
            l.n--;
        } else if (k >= 0) {
            free(l.v[k]);
            l.v[k] = strdup(entry);
        } else if (value) {
            /* after the last non-blank line of the section */
            int last = h;
            char name[1024];
            for (int i = h + 1; i < l.n && !section_of(l.v[i], name, sizeof name); i++)
                if (l.v[i][strspn(l.v[i], " \t")]) last = i;
            add_line(&l, "", 0);
            free(l.v[l.n - 1]);
            memmove(l.v + last + 2, l.v + last + 1, (l.n - last - 2) * sizeof(char *));
            l.v[last + 1] = strdup(entry);
        }
    }
    free(entry);
    FILE *f = fopen(path, "wb");
    free(path);
    if (!f) { free_lines(&l); return 0; }
    for (int i = 0; i < l.n; i++) {
        fputs(l.v[i], f);
        fputs(l.crlf ? "\r\n" : "\n", f);
    }
    fclose(f);
    free_lines(&l);
    return 1;
}
