/* Stand-in for Intel's JPEG library (IntelIJL.dll) under Mono: ExIjlInit, ExIjlFree and
 * ExIjlWrite handed on to libjpeg. BGRX rows in, JPEG bytes out; subsampling 1 = 4:4:4,
 * 2 = 4:2:2, 3 = 4:2:0. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <jpeglib.h>

static struct jpeg_compress_struct cinfo;
static struct jpeg_error_mgr jerr;

int ExIjlInit(void)
{
	cinfo.err = jpeg_std_error(&jerr);
	jpeg_create_compress(&cinfo);
	return 0;
}

int ExIjlFree(void)
{
	jpeg_destroy_compress(&cinfo);
	return 0;
}

/* Returns the JPEG's size in bytes; the output buffer holds width * height * 4 bytes. */
int ExIjlWrite(int width, int height, const unsigned char *bgrx, unsigned char *jpeg, int typeio, int subsampling, int quality)
{
	unsigned char *mem = NULL;
	unsigned long size = 0;
	jpeg_mem_dest(&cinfo, &mem, &size);
	cinfo.image_width = width;
	cinfo.image_height = height;
	cinfo.input_components = 4;
	cinfo.in_color_space = JCS_EXT_BGRX;
	jpeg_set_defaults(&cinfo);
	jpeg_set_quality(&cinfo, quality, TRUE);
	cinfo.comp_info[0].h_samp_factor = subsampling == 1 ? 1 : 2;
	cinfo.comp_info[0].v_samp_factor = subsampling == 3 ? 2 : 1;
	jpeg_start_compress(&cinfo, TRUE);
	while (cinfo.next_scanline < cinfo.image_height) {
		JSAMPROW row = (JSAMPROW)(bgrx + (size_t)cinfo.next_scanline * width * 4);
		jpeg_write_scanlines(&cinfo, &row, 1);
	}
	jpeg_finish_compress(&cinfo);
	if (size > (unsigned long)width * height * 4)
		size = 0;
	else
		memcpy(jpeg, mem, size);
	free(mem);
	return (int)size;
}
