/*
 * Stands in for the native BASS TAGS add-on (tags.dll): TAGS_Read formats the tags of the file
 * behind a stream handle, read with TagLib's C bindings (Debian's libtag_c). The managed BASS
 * stand-in tells it which file each handle opened through TAGS_StandInSetFile.
 *
 * Formats: %TITL, %ARTI, %ALBM, %AART (album artist: TagLib's C bindings don't read it, so it is
 * empty), %UTF8(...) (the result is UTF-8 anyway); other text is copied.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <tag_c.h>

struct entry
{
    unsigned int handle;
    char *file;
    struct entry *next;
};

static struct entry *entries;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static __thread char *result;

/* Records the file a handle opened; a NULL file forgets the handle. */
void TAGS_StandInSetFile(unsigned int handle, const char *file)
{
    struct entry **link;

    pthread_mutex_lock(&lock);
    for (link = &entries; *link != NULL; link = &(*link)->next)
    {
        if ((*link)->handle == handle)
        {
            struct entry *old = *link;
            *link = old->next;
            free(old->file);
            free(old);
            break;
        }
    }
    if (file != NULL)
    {
        struct entry *added = malloc(sizeof *added);
        added->handle = handle;
        added->file = strdup(file);
        added->next = entries;
        entries = added;
    }
    pthread_mutex_unlock(&lock);
}

static char *file_of(unsigned int handle)
{
    struct entry *e;
    char *file = NULL;

    pthread_mutex_lock(&lock);
    for (e = entries; e != NULL; e = e->next)
    {
        if (e->handle == handle)
        {
            file = strdup(e->file);
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return file;
}

struct text
{
    char *data;
    size_t length;
    size_t size;
};

static void append(struct text *out, const char *data, size_t length)
{
    if (out->length + length + 1 > out->size)
    {
        out->size = (out->length + length + 1) * 2;
        out->data = realloc(out->data, out->size);
    }
    memcpy(out->data + out->length, data, length);
    out->length += length;
    out->data[out->length] = '\0';
}

static void append_tag(struct text *out, char *value)
{
    if (value != NULL)
    {
        append(out, value, strlen(value));
        taglib_free(value);
    }
}

/* Appends the tag a field code names; 0 if fmt starts with no field code. */
static int field(struct text *out, const char *fmt, TagLib_Tag *tag)
{
    if (strncmp(fmt, "%TITL", 5) == 0)
    {
        append_tag(out, tag != NULL ? taglib_tag_title(tag) : NULL);
    }
    else if (strncmp(fmt, "%ARTI", 5) == 0)
    {
        append_tag(out, tag != NULL ? taglib_tag_artist(tag) : NULL);
    }
    else if (strncmp(fmt, "%ALBM", 5) == 0)
    {
        append_tag(out, tag != NULL ? taglib_tag_album(tag) : NULL);
    }
    else if (strncmp(fmt, "%AART", 5) != 0)
    {
        return 0;
    }
    return 1;
}

/* Formats fmt up to its end or an unmatched ')'; returns where it stopped. */
static const char *format(struct text *out, const char *fmt, TagLib_Tag *tag)
{
    while (*fmt != '\0' && *fmt != ')')
    {
        if (strncmp(fmt, "%UTF8(", 6) == 0)
        {
            fmt = format(out, fmt + 6, tag);
            if (*fmt == ')')
            {
                fmt++;
            }
        }
        else if (field(out, fmt, tag))
        {
            fmt += 5;
        }
        else
        {
            append(out, fmt, 1);
            fmt++;
        }
    }
    return fmt;
}

/* The formatted tags of the file behind handle; an empty string if it has none. */
const char *TAGS_Read(unsigned int handle, const char *fmt)
{
    struct text out = { NULL, 0, 0 };
    char *file = file_of(handle);
    TagLib_File *tagFile = NULL;
    TagLib_Tag *tag = NULL;

    taglib_set_strings_unicode(1);
    taglib_set_string_management_enabled(0);
    if (file != NULL)
    {
        tagFile = taglib_file_new(file);
        if (tagFile != NULL && taglib_file_is_valid(tagFile))
        {
            tag = taglib_file_tag(tagFile);
        }
    }
    append(&out, "", 0);
    if (fmt != NULL)
    {
        while (*fmt != '\0')
        {
            fmt = format(&out, fmt, tag);
            if (*fmt == ')')
            {
                append(&out, fmt, 1);
                fmt++;
            }
        }
    }
    if (tagFile != NULL)
    {
        taglib_file_free(tagFile);
    }
    free(file);
    free(result);
    result = out.data;
    return result;
}
