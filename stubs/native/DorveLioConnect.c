/* Stand-in for the renderer's connection library, built as DorveLioConnect.dll. The real library
   writes the renderer's .bip format and talks to the running renderer; this one writes each call it
   receives as one line of readable text to the stream that is open: the function's name, then its
   arguments separated by spaces (strings as they are, numbers with %g, arrays as their count then
   their values). The renderer counts as running when DORVELIO_RENDERER names a file that can be
   appended to; that file stands for the renderer's scene. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *out;
static int hasScale, hasCam, sceneHadModel;
static double meterScale;
static char activeCam[1024];

static int head(const char *name)
{
  if (!out)
    return 0;
  fputs(name, out);
  return 1;
}

static void text(const char *s) { fprintf(out, " %s", s); }
static void num(double v) { fprintf(out, " %g", v); }
static void end(void) { fputc('\n', out); fflush(out); }

#define ARRAY(a, n) do { num(n); for (int i = 0; i < (n); i++) num((a)[i]); } while (0)
#define CALL0(f) void f(void) { if (head(#f)) end(); }
#define CALL1(f, T) void f(T a) { if (head(#f)) { num(a); end(); } }
#define CALL2(f, T) void f(T a, T b) { if (head(#f)) { num(a); num(b); end(); } }
#define CALL3(f, T) void f(T a, T b, T c) { if (head(#f)) { num(a); num(b); num(c); end(); } }
#define TEXT(f) void f(const char *s) { if (head(#f)) { text(s); end(); } }
#define ARRAY1(f, T) void f(const T *a, int n) { if (head(#f)) { ARRAY(a, n); end(); } }

/* The scale and camera arrive before the stream opens: they follow the opening line. */
static void writeKept(void)
{
  if (hasScale && head("setMeterScale")) { num(meterScale); end(); }
  if (hasCam && head("setActiveCam")) { text(activeCam); end(); }
  hasScale = hasCam = 0;
}

static void closeStream(const char *name)
{
  if (head(name))
  {
    end();
    fclose(out);
    out = NULL;
  }
}

void setMeterScale(float scale)
{
  meterScale = scale;
  hasScale = 1;
  if (out)
    writeKept();
}

void setActiveCam(const char *name)
{
  snprintf(activeCam, sizeof activeCam, "%s", name);
  hasCam = 1;
  if (out)
    writeKept();
}

void openFile(const char *path)
{
  if (out)
    fclose(out);
  out = fopen(path, "w");
  if (head("openFile")) { text(path); end(); writeKept(); }
}

void closeFile(void) { closeStream("closeFile"); }

int connect(const char *docName, int version, int b, int flag, const char *hostVersion)
{
  const char *scene = getenv("DORVELIO_RENDERER");
  FILE *f = scene && *scene ? fopen(scene, "a") : NULL;
  if (!f)
  {
    hasScale = hasCam = 0;
    return 0;
  }
  fseek(f, 0, SEEK_END);
  sceneHadModel = ftell(f) > 0;
  if (out)
    fclose(out);
  out = f;
  head("connect"); text(docName); num(version); num(b); num(flag); text(hostVersion); end();
  writeKept();
  return 1;
}

int hadModel(void) { return sceneHadModel; }

void disconnect(void) { closeStream("disconnect"); }

TEXT(beginCamera)
CALL3(setLocation, double)
CALL3(setDirection, double)
CALL3(setUp, double)
CALL1(setProjection, int)
CALL1(setFov, double)
CALL0(endCamera)

TEXT(beginGroup)
CALL1(setFlags, int)
CALL0(endGroup)
void transform(const float *m) { if (head("transform")) { ARRAY(m, 16); end(); } }

TEXT(setMaterialName)
CALL3(setDiffuse, float)
CALL3(setSpecular, float)
TEXT(setDiffuseTexture)
CALL2(setDiffuseTextureScale, float)
TEXT(setBumpTexture)
CALL2(setBumpTextureScale, float)
TEXT(setOpacityTexture)
CALL2(setOpacityTextureScale, float)

TEXT(beginTriangleObject)
ARRAY1(addVertices, float)
ARRAY1(addIndices, int)
ARRAY1(addNormals, float)
ARRAY1(addUvs, float)
CALL0(endTriangleObject)

TEXT(beginNURBSObject)
void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int orderU, int orderV)
{
  if (head("setNURBSParams")) { num(uMin); num(uMax); num(vMin); num(vMax); num(orderU); num(orderV); end(); }
}
void addSurfaceKnots(const double *u, int nu, const double *v, int nv)
{
  if (head("addSurfaceKnots")) { ARRAY(u, nu); ARRAY(v, nv); end(); }
}
void addSurfaceControlPoint(double x, double y, double z, double w)
{
  if (head("addSurfaceControlPoint")) { num(x); num(y); num(z); num(w); end(); }
}
CALL1(addTrimCount, int)
CALL1(addTrimInside, int)
CALL1(addTrimOrder, int)
ARRAY1(addTrimKnots, double)
CALL2(addTrimDomain, double)
CALL3(addTrimControlPoint, double)
CALL0(endNURBSObject)
