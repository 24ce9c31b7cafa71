/*
 * Stand-in for the old MuPDF DLL (libmupdf.dll) that src/MuPdfWrapper.cs imports.
 * It exports only the functions MuPdfWrapper calls, with the old API's parameters, and hands
 * the real work to poppler-glib (reading and drawing the PDF) and cairo (the drawing surface).
 * Built by src/DocumentConvert.csproj into libmupdf.so beside DocumentConvert.exe.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <poppler.h>
#include <cairo.h>

typedef struct { int unused; } fz_context;
typedef struct { GBytes *data; } fz_stream;
typedef struct { int w, h; unsigned char *samples; } fz_pixmap;
typedef struct { fz_pixmap *pix; } fz_device;
typedef struct { float x0, y0, x1, y1; } fz_rect;
typedef struct { float a, b, c, d, e, f; } fz_matrix;

static int device_rgb;

fz_context *fz_new_context(void *alloc, void *locks, unsigned int max_store)
{
	return calloc(1, sizeof(fz_context));
}

void fz_free_context(fz_context *ctx)
{
	free(ctx);
}

/* The path comes as UTF-16 (CharSet.Unicode); the whole file is read. */
fz_stream *fz_open_file_w(fz_context *ctx, const gunichar2 *name)
{
	gchar *path = g_utf16_to_utf8(name, -1, NULL, NULL, NULL);
	gchar *contents;
	gsize length;
	fz_stream *stm = NULL;
	if (path && g_file_get_contents(path, &contents, &length, NULL)) {
		stm = calloc(1, sizeof(fz_stream));
		stm->data = g_bytes_new_take(contents, length);
	}
	g_free(path);
	return stm;
}

void fz_close(fz_stream *stm)
{
	if (stm) {
		g_bytes_unref(stm->data);
		free(stm);
	}
}

PopplerDocument *fz_open_document_with_stream(fz_context *ctx, const char *magic, fz_stream *stm)
{
	return stm ? poppler_document_new_from_bytes(stm->data, NULL, NULL) : NULL;
}

void fz_close_document(PopplerDocument *doc)
{
	if (doc)
		g_object_unref(doc);
}

int fz_count_pages(PopplerDocument *doc)
{
	return doc ? poppler_document_get_n_pages(doc) : 0;
}

PopplerPage *fz_load_page(PopplerDocument *doc, int number)
{
	return doc ? poppler_document_get_page(doc, number) : NULL;
}

void fz_free_page(PopplerDocument *doc, PopplerPage *page)
{
	if (page)
		g_object_unref(page);
}

/* The page's size in points, from (0, 0). */
fz_rect fz_bound_page(PopplerDocument *doc, PopplerPage *page)
{
	fz_rect r = { 0, 0, 0, 0 };
	double w, h;
	if (page) {
		poppler_page_get_size(page, &w, &h);
		r.x1 = (float)w;
		r.y1 = (float)h;
	}
	return r;
}

void *fz_find_device_colorspace(fz_context *ctx, const char *name)
{
	return strcmp(name, "DeviceRGB") == 0 ? &device_rgb : NULL;
}

/* R, G, B and a fourth byte a pixel, rows w * 4 bytes long. */
fz_pixmap *fz_new_pixmap(fz_context *ctx, void *colorspace, int w, int h)
{
	fz_pixmap *pix = calloc(1, sizeof(fz_pixmap));
	pix->w = w;
	pix->h = h;
	pix->samples = calloc((size_t)w * h, 4);
	return pix;
}

void fz_clear_pixmap_with_value(fz_context *ctx, fz_pixmap *pix, int value)
{
	memset(pix->samples, value, (size_t)pix->w * pix->h * 4);
}

unsigned char *fz_pixmap_samples(fz_context *ctx, fz_pixmap *pix)
{
	return pix->samples;
}

void fz_drop_pixmap(fz_context *ctx, fz_pixmap *pix)
{
	if (pix) {
		free(pix->samples);
		free(pix);
	}
}

fz_device *fz_new_draw_device(fz_context *ctx, fz_pixmap *pix)
{
	fz_device *dev = calloc(1, sizeof(fz_device));
	dev->pix = pix;
	return dev;
}

void fz_free_device(fz_device *dev)
{
	free(dev);
}

/* Draws the page through the matrix over the pixmap's contents. Cairo's ARGB32 is B, G, R, A
 * in memory on little-endian machines, so the bytes are swapped on the way in and out. */
void fz_run_page(PopplerDocument *doc, PopplerPage *page, fz_device *dev, fz_matrix ctm, void *cookie)
{
	fz_pixmap *pix = dev->pix;
	size_t i, n = (size_t)pix->w * pix->h * 4;
	unsigned char *p = pix->samples, t;
	cairo_surface_t *surface;
	cairo_t *cr;
	cairo_matrix_t m;

	for (i = 0; i < n; i += 4) {
		t = p[i]; p[i] = p[i + 2]; p[i + 2] = t;
	}
	surface = cairo_image_surface_create_for_data(p, CAIRO_FORMAT_ARGB32, pix->w, pix->h, pix->w * 4);
	cr = cairo_create(surface);
	cairo_matrix_init(&m, ctm.a, ctm.b, ctm.c, ctm.d, ctm.e, ctm.f);
	cairo_transform(cr, &m);
	poppler_page_render(page, cr);
	cairo_destroy(cr);
	cairo_surface_flush(surface);
	cairo_surface_destroy(surface);
	for (i = 0; i < n; i += 4) {
		t = p[i]; p[i] = p[i + 2]; p[i + 2] = t;
	}
}
