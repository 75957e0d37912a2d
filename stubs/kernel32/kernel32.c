/* Stand-in for the two profile functions of Windows' kernel32 that IniFile calls,
 * GetPrivateProfileString and WritePrivateProfileString, with Windows' behaviour: sections and keys
 * are case-insensitive, a null key lists the section's keys and a null section the sections (each
 * ended by a null), a null value deletes the key and a null key the section, the file is created on
 * first write, and the count returned leaves out the terminating null. Windows path separators are
 * accepted. Built by the build as libkernel32.so beside each assembly that holds IniFile. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct { char **line; int count; } Lines;

static char *path_of(const char *file)
{
    char *p = strdup(file), *c;
    for (c = p; *c; c++) if (*c == '\\') *c = '/';
    return p;
}

static Lines load(const char *file)
{
    Lines l = { NULL, 0 };
    char *p = path_of(file), buf[4096];
    FILE *f = fopen(p, "r");
    free(p);
    if (!f) return l;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        l.line = realloc(l.line, (l.count + 1) * sizeof(char *));
        l.line[l.count++] = strdup(buf);
    }
    fclose(f);
    return l;
}

static void release(Lines *l)
{
    int i;
    for (i = 0; i < l->count; i++) free(l->line[i]);
    free(l->line);
}

/* Copies the trimmed text [s, e) into out. */
static void trimmed(const char *s, const char *e, char *out, size_t size)
{
    size_t n;
    while (s < e && isspace((unsigned char)*s)) s++;
    while (e > s && isspace((unsigned char)e[-1])) e--;
    n = (size_t)(e - s) < size - 1 ? (size_t)(e - s) : size - 1;
    memcpy(out, s, n);
    out[n] = 0;
}

/* Gives the section name of a "[name]" line, or 0. */
static int section_of(const char *line, char *name, size_t size)
{
    const char *s = line, *e;
    while (isspace((unsigned char)*s)) s++;
    if (*s != '[' || !(e = strchr(s, ']'))) return 0;
    trimmed(s + 1, e, name, size);
    return 1;
}

/* Gives the key and value of a "key=value" line, or 0. */
static int entry_of(const char *line, char *key, char *value, size_t size)
{
    const char *eq = strchr(line, '=');
    if (!eq || line[0] == ';') return 0;
    trimmed(line, eq, key, size);
    trimmed(eq + 1, eq + strlen(eq), value, size);
    return 1;
}

/* Finds the lines of a section: its header at *start, the next header or the end at *end. */
static int find_section(Lines *l, const char *section, int *start, int *end)
{
    char name[4096];
    int i;
    for (i = 0; i < l->count; i++) {
        if (section_of(l->line[i], name, sizeof name) && !strcasecmp(name, section)) {
            *start = i;
            for (i++; i < l->count && !section_of(l->line[i], name, sizeof name); i++);
            *end = i;
            return 1;
        }
    }
    return 0;
}

/* Appends a null-ended name to a list, cut off where the buffer ends. */
static void add_name(char *ret, int size, int *used, const char *name)
{
    int n = (int)strlen(name) + 1;
    if (*used + n > size - 1) n = size - 1 - *used;
    if (n <= 0) return;
    memcpy(ret + *used, name, n);
    *used += n;
    ret[*used - 1] = 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    Lines l = load(file);
    char name[4096], value[4096];
    int i, start = 0, end = 0, used = 0;
    const char *found = NULL;
    if (size <= 0) { release(&l); return 0; }
    if (!section || !key) {
        if (!section) {
            for (i = 0; i < l.count; i++)
                if (section_of(l.line[i], name, sizeof name)) add_name(ret, size, &used, name);
        } else if (find_section(&l, section, &start, &end)) {
            for (i = start + 1; i < end; i++)
                if (entry_of(l.line[i], name, value, sizeof name)) add_name(ret, size, &used, name);
        }
        ret[used] = 0;
        release(&l);
        return used;
    }
    if (find_section(&l, section, &start, &end)) {
        for (i = start + 1; i < end && !found; i++)
            if (entry_of(l.line[i], name, value, sizeof name) && !strcasecmp(name, key)) found = value;
    }
    if (!found) found = def ? def : "";
    used = (int)strlen(found);
    if (used >= 2 && (found[0] == '"' || found[0] == '\'') && found[used - 1] == found[0]) {
        found++;
        used -= 2;
    }
    if (used > size - 1) used = size - 1;
    memcpy(ret, found, used);
    ret[used] = 0;
    release(&l);
    return used;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    Lines l;
    char name[4096], old[4096], *p, *entry = NULL;
    int i, start, end, at = -1, remove_from = -1, remove_to = -1;
    FILE *f;
    if (!section) return 0;
    l = load(file);
    if (key && value) {
        entry = malloc(strlen(key) + strlen(value) + 2);
        sprintf(entry, "%s=%s", key, value);
    }
    if (find_section(&l, section, &start, &end)) {
        if (!key) {
            remove_from = start;
            remove_to = end;
        } else {
            for (i = start + 1; i < end; i++)
                if (entry_of(l.line[i], name, old, sizeof name) && !strcasecmp(name, key)) break;
            if (i < end) {
                if (entry) { free(l.line[i]); l.line[i] = entry; entry = NULL; }
                else { remove_from = i; remove_to = i + 1; }
            } else if (entry) {
                for (at = end; at > start + 1 && l.line[at - 1][0] == 0; at--);
            }
        }
    } else if (entry) {
        l.line = realloc(l.line, (l.count + 1) * sizeof(char *));
        l.line[l.count] = malloc(strlen(section) + 3);
        sprintf(l.line[l.count++], "[%s]", section);
        at = l.count;
    }
    if (at >= 0) {
        l.line = realloc(l.line, (l.count + 1) * sizeof(char *));
        memmove(l.line + at + 1, l.line + at, (l.count - at) * sizeof(char *));
        l.line[at] = entry;
        l.count++;
        entry = NULL;
    }
    if (remove_from >= 0) {
        for (i = remove_from; i < remove_to; i++) free(l.line[i]);
        memmove(l.line + remove_from, l.line + remove_to, (l.count - remove_to) * sizeof(char *));
        l.count -= remove_to - remove_from;
    }
    free(entry);
    p = path_of(file);
    f = fopen(p, "w");
    free(p);
    if (!f) { release(&l); return 0; }
    for (i = 0; i < l.count; i++) fprintf(f, "%s\r\n", l.line[i]);
    fclose(f);
    release(&l);
    return 1;
}
