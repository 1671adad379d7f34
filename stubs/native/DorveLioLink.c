/* Stand-in for the DorveLio Studio connection library: the studio and its library can't be had
 * here. Each call writes one line of text, its name and arguments, to the current output: the file
 * that openFile made (this text stands in for the .bip format) or the studio that connect reached.
 * The running studio is stood for by the file that DORVELIO_STUDIO names. Lines made while neither
 * is open wait for the next one. Strings come with their length and no terminating zero. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static FILE *out;           /* the open file or studio */
static FILE *pending;       /* lines made while neither is open */
static char *pendingText;
static size_t pendingSize;
static int objects;         /* index of the next triangle or NURBS object */
static int hadScene;        /* the studio file held a scene before this connection */

static FILE *put(const char *format, ...)
{
    if (!out && !pending) pending = open_memstream(&pendingText, &pendingSize);
    FILE *to = out ? out : pending;
    va_list args;
    va_start(args, format);
    vfprintf(to, format, args);
    va_end(args);
    return to;
}

static void end(FILE *to)
{
    fputc('\n', to);
    fflush(to);
}

/* Makes `to` the output, with its own line first and then the lines that waited for it. */
static void begin(FILE *to, const char *line)
{
    out = to;
    objects = 0;
    fprintf(out, "%s\n", line);
    if (pending) {
        fclose(pending);
        fputs(pendingText, out);
        free(pendingText);
        pending = NULL;
    }
    fflush(out);
}

static void finish(const char *name)
{
    end(put("%s", name));
    if (out) fclose(out);
    out = NULL;
}

#define ARRAY(type, format) static void type##s(FILE *to, const type *values, int count) \
    { for (int i = 0; i < count; i++) fprintf(to, " " format, values[i]); }
ARRAY(float, "%g")
ARRAY(int, "%d")
ARRAY(double, "%.17g")

#define NAMED(fn) void fn(const char *name, int length) { end(put(#fn " \"%.*s\"", length, name)); }
#define PLAIN(fn) void fn(void) { end(put(#fn)); }
#define INT(fn) void fn(int value) { end(put(#fn " %d", value)); }
#define FLOAT(fn) void fn(float value) { end(put(#fn " %g", value)); }
#define FLOAT2(fn) void fn(float u, float v) { end(put(#fn " %g %g", u, v)); }
#define DOUBLE3(fn) void fn(double x, double y, double z) { end(put(#fn " %.17g %.17g %.17g", x, y, z)); }
#define LIST(fn, type) void fn(const type *values, int count) \
    { FILE *to = put(#fn " %d", count); type##s(to, values, count); end(to); }
#define INDEX(fn) void fn(int *index) { *index = objects++; end(put(#fn " %d", *index)); }

void openFile(const char *path, int length)
{
    char *name = strndup(path, length), line[4200];
    FILE *file = fopen(name, "w");
    snprintf(line, sizeof line, "openFile \"%s\"", name);
    if (file) begin(file, line);
    else perror(name);
    free(name);
}

void closeFile(void) { finish("closeFile"); }

int connect(const char *name, int nameLength, int a, int b, int update, const char *version, int versionLength)
{
    const char *studio = getenv("DORVELIO_STUDIO");
    struct stat status;
    char line[4200];
    FILE *file = studio ? fopen(studio, "a") : NULL;
    if (!file) return 0;
    hadScene = fstat(fileno(file), &status) == 0 && status.st_size > 0;
    snprintf(line, sizeof line, "connect \"%.*s\" %d %d %s \"%.*s\"", nameLength, name, a, b,
             update ? "true" : "false", versionLength, version);
    begin(file, line);
    return 1;
}

int hadModel(void)
{
    end(put("hadModel %s", hadScene ? "true" : "false"));
    return hadScene;
}

void disconnect(void) { finish("disconnect"); }

void setProjection(int parallel) { end(put("setProjection %s", parallel ? "true" : "false")); }

void transform(const float *xform) { FILE *to = put("transform"); floats(to, xform, 16); end(to); }

void setDiffuse(float r, float g, float b) { end(put("setDiffuse %g %g %g", r, g, b)); }

void setNURBSParams(double u0, double u1, double v0, double v1, int uOrder, int vOrder)
{
    end(put("setNURBSParams %.17g %.17g %.17g %.17g %d %d", u0, u1, v0, v1, uOrder, vOrder));
}

void addSurfaceKnots(const double *u, int uCount, const double *v, int vCount)
{
    FILE *to = put("addSurfaceKnots %d", uCount);
    doubles(to, u, uCount);
    fprintf(to, " %d", vCount);
    doubles(to, v, vCount);
    end(to);
}

void addSurfaceControlPoint(double x, double y, double z, double w)
{
    end(put("addSurfaceControlPoint %.17g %.17g %.17g %.17g", x, y, z, w));
}

void setFov(double degrees) { end(put("setFov %.17g", degrees)); }

void addTrimDomain(double min, double max) { end(put("addTrimDomain %.17g %.17g", min, max)); }

void addTrimControlPoint(double x, double y, double w) { end(put("addTrimControlPoint %.17g %.17g %.17g", x, y, w)); }

NAMED(setActiveCam) NAMED(beginGroup) NAMED(beginCamera) NAMED(beginTriangleObject)
NAMED(beginInstanceObject) NAMED(beginNURBSObject) NAMED(beginNURBSInstance) NAMED(setMaterialName)
NAMED(setDiffuseTexture) NAMED(setBumpTexture) NAMED(setOpacityTexture)
PLAIN(endGroup) PLAIN(endCamera) PLAIN(endInstanceObject) PLAIN(endNURBSInstance)
INT(setFlags) INT(setInstanceId) INT(addTrimCount) INT(addTrimInside) INT(addTrimOrder) INT(setMaterialType)
FLOAT(setMeterScale) FLOAT(setSpecular) FLOAT(setRoughness) FLOAT(setMetallic) FLOAT(setIOR)
FLOAT2(setDiffuseTextureScale) FLOAT2(setBumpTextureScale) FLOAT2(setOpacityTextureScale)
DOUBLE3(setLocation) DOUBLE3(setDirection) DOUBLE3(setUp)
LIST(addVertices, float) LIST(addNormals, float) LIST(addUvs, float) LIST(addIndices, int) LIST(addTrimKnots, double)
INDEX(endTriangleObject) INDEX(endNURBSObject)
