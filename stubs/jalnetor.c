/*
 * jalnetor.c: a stand-in for the capture boards' native SDK library, jalnetor.dll. It is built
 * into libjalnetor.so, which Mono loads for DllImport("jalnetor.dll"), and it simulates three
 * boards in memory: no hardware is touched. Captured frames are a drawn colour-bar test picture;
 * colour conversion, JPEG compression (Debian's libjpeg) and the throttle's arithmetic are done for
 * real. The video output is a plain stand-in for the board's connector: when JALNETOR_VIDEO_OUT
 * names a file, it writes there the luma plane it shows, as a binary PGM.
 * It exports only the functions that src/ calls, with the signatures in src/jalneTorDLL.cs.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>
#include <jpeglib.h>

typedef void *HANDLE;
typedef uint32_t DWORD;
typedef int32_t LONG;
typedef int BOOL;
typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint64_t ULONGLONG;
typedef int32_t HRESULT;
typedef struct { DWORD Data1; WORD Data2; WORD Data3; BYTE Data4[8]; } GUID;
typedef int (*dpCallbackProc)(void *lpUser, void *lpInfo);

#define S_OK			((HRESULT)0)
#define E_NOINTERFACE	((HRESULT)0x80004002)
#define E_POINTER		((HRESULT)0x80004003)
#define E_HANDLE		((HRESULT)0x80070006)

/* Structures, field for field as src/jalneTorDLL.cs marshals them (text is UTF-16). */
typedef struct { GUID guidDevice; WORD szDeviceDesc[128]; DWORD dwDeviceCount; DWORD dwReserved[15]; } DEVICEINFO;
typedef struct { DWORD dwSize, dwSerial, dwRev, dwECOLevel; WORD szwDeviceName[64]; DWORD dwDeviceVariant; DWORD dwReserved[11]; } DPHARDWAREINFOBASE;
typedef struct { ULONGLONG ftCapture; DWORD dwSize; HANDLE hDest; DWORD dwWidth, dwHeight; DWORD dwReserved[11]; } DPDESTCALLBACKINFO;
typedef struct { DWORD dwSize; DWORD dwBaseReserved[7]; DWORD dwQFactor, dwMaxCompressedSize; WORD wHorzScale, wVertScale; DWORD dwReserved[5]; } DPPIPEPARAMS_JPEG;
typedef struct { DWORD dwSize; DWORD dwBaseReserved[7]; WORD Numerator, Denominator; DWORD dwReserved[7]; } DPPIPEPARAMS_THROTTLE;
typedef struct { DWORD Size; DWORD BaseReserved[7]; DWORD Width, Height, Colorspace; HANDLE SourceMemory; DWORD Reserved[12]; } DPSRCPARAMS_INPUTSOURCE;
typedef struct { DWORD Size; DWORD BaseReserved[7]; BYTE lpszString1[64], lpszString2[64]; WORD wString1X, wString1Y, wString2X, wString2Y, wDateX, wDateY, wTimeX, wTimeY; DWORD dwFlags, dwVideoType; DWORD Reserved[10]; } DPDESTPARAMS_VIDOUT;
typedef struct { DWORD dwIndex, dwState; DWORD dwReserved[6]; } DPTRIGGERINFO;
typedef struct { DWORD dwCount; DPTRIGGERINFO *pTriggerInfo; DWORD dwReserved[6]; } DPTRIGGERCALLBACKINFO;
typedef struct
{
	DWORD dwConfigType, dwXOffset, dwYOffset, dwWidth, dwHeight, dwCameraLinkMode, dwPixelClock, dwBayerMode;
	WORD wCameraControlDirection, wCameraControlDefault, wIgnoreValidFlags, wStandard;
	DWORD dwVideoType;
	WORD wSquarePixel, wSyncOnGreen;
	DWORD dwFlags;
	DWORD dwReserved[18];
} DPVIDEOCONFIG;

/* Values of the C# enums. */
enum { csRGB32 = 32, csRGB24 = 24, csRGB16 = 16, csRGB15 = 15, csYUY2 = 272, csPlanarYUV = 273, csMono8 = 520, csRaw = 1032, csJPEG = 0x10000 };
enum { stdNTSC, stdPAL, stdHD, stdVGA, stdSECAM, stdHDSDI };
enum { vidComposite, vidSvideo, vidRGB, vidYPbPr, vidRS170, vidReserved };
enum { trigLow = 0, trigHigh = 1, trigInput = 2 };
enum { capsInput = 1, capsOutput = 2 };

/* The GUIDs of Device, PipeInfo and VideoOutput. */
static const GUID guidDeviceAny		= {0x5333ad5f,0x384c,0x4b79,{0x84,0x20,0xdc,0x34,0x15,0x05,0xf9,0xaf}};
static const GUID guidDeviceTypeA	= {0xcf68af62,0x9eed,0x4d3d,{0x99,0x61,0x4a,0x72,0x64,0xed,0xa3,0x4a}};
static const GUID guidDeviceTypeB	= {0xa977f63e,0x6384,0x4d6c,{0x82,0x16,0x3a,0xc0,0xc3,0x5e,0x5d,0x32}};
static const GUID guidJPEG			= {0xB87E91AE,0x4698,0x49F7,{0x9C,0xF0,0xFF,0xA7,0x1C,0x88,0x77,0x70}};
static const GUID guidThrottle		= {0x51527795,0x5127,0x4B71,{0xA9,0x94,0x4C,0x2F,0x01,0xC2,0x2A,0xEF}};
static const GUID guidSrcInput		= {0x75652CCE,0x50E7,0x4FDD,{0xB3,0x0B,0x6B,0x56,0x2C,0x1F,0x96,0xF8}};
static const GUID guidDestVideoOut	= {0xA6B09463,0x5AE1,0x44FD,{0x98,0x05,0xAC,0x67,0xBE,0xC0,0x4C,0xF0}};
static const GUID IID_IUnknown		= {0x00000000,0x0000,0x0000,{0xC0,0x00,0x00,0x00,0x00,0x00,0x00,0x46}};

#define ADJUST_COUNT 14
static const GUID g_aguidAdjust[ADJUST_COUNT] =
{
	{0x498c5aef,0x706a,0x44a2,{0xb1,0xb9,0x92,0x3a,0x8e,0x38,0xe5,0x17}},
	{0x15590746,0xb241,0x4d2a,{0xb5,0x8e,0xbf,0xb5,0xd3,0x48,0x87,0x84}},
	{0x4a5d8cad,0x50ba,0x4de6,{0xbb,0xaf,0x6d,0xeb,0x28,0xc2,0x70,0x5f}},
	{0xefe6bd67,0xe4b8,0x443f,{0xba,0x6e,0x52,0x6c,0xcf,0x44,0xea,0xcf}},
	{0xd08914d1,0x2267,0x4d7a,{0x92,0x42,0xcf,0x8b,0xd6,0x9b,0xa0,0xee}},
	{0x934abbea,0x9228,0x4cba,{0x95,0xde,0xfe,0x29,0x90,0xb1,0x75,0x06}},
	{0x411dbbce,0xa90c,0x4442,{0x96,0xf3,0xbc,0x0a,0x12,0x96,0xa9,0x1f}},
	{0xbb11a506,0x45b9,0x4f68,{0xbc,0x14,0x8a,0x2d,0x73,0x83,0xf9,0xce}},
	{0x37688266,0xf967,0x432f,{0x87,0xaa,0x1d,0x92,0x1b,0x8d,0xbb,0x99}},
	{0xf2724c21,0x9633,0x4fc8,{0xbf,0xa2,0x39,0x1c,0x9a,0x2d,0x3c,0x5e}},
	{0x2af85e4e,0x0be6,0x4a51,{0xb6,0x8c,0x6c,0x67,0x22,0xb9,0x06,0x54}},
	{0x5e82c01a,0x8723,0x4d79,{0x82,0x10,0x56,0x24,0xfa,0x59,0xeb,0xe3}},
	{0xcdbf46f8,0xba7e,0x44a3,{0xa5,0x48,0xa4,0xa9,0x58,0xd0,0x83,0xfb}},
	{0x84f709d7,0xd246,0x47b5,{0xa0,0x7e,0xeb,0xe1,0x00,0x3b,0x25,0xd8}},
};

/* Device's input GUIDs and the video each one carries. */
typedef struct { GUID guid; DWORD dwWidth, dwHeight; WORD wStandard; DWORD dwVideoType; WORD wSquarePixel; } DPINPUT;
static const DPINPUT g_aInputs[] =
{
	{{0x1571d839,0x1b03,0x4318,{0x95,0xbf,0x06,0x89,0x65,0x1c,0x08,0x7c}}, 720, 480, stdNTSC, vidComposite, 0},
	{{0x9c4e38e8,0xff64,0x4066,{0x82,0xd0,0x88,0x70,0x9c,0x0c,0x68,0x53}}, 640, 480, stdNTSC, vidComposite, 1},
	{{0x5770a53c,0xff7e,0x4d58,{0xbb,0x53,0xe7,0xca,0x6d,0xad,0x26,0x2d}}, 720, 480, stdNTSC, vidSvideo, 0},
	{{0xab467567,0x92cb,0x470a,{0x81,0x97,0x20,0x8b,0xf0,0x9e,0xaa,0xec}}, 640, 480, stdNTSC, vidSvideo, 1},
	{{0x5a8ee0e9,0x2667,0x4dc2,{0xae,0xdc,0x63,0x68,0x2b,0xb1,0x2b,0x91}}, 720, 480, stdNTSC, vidRGB, 0},
	{{0xc390c9a9,0x9a3a,0x4651,{0xa7,0xeb,0xc7,0xc8,0xff,0x64,0xfb,0xe4}}, 640, 480, stdNTSC, vidRGB, 1},
	{{0x515f102b,0x113b,0x4443,{0x8e,0xa9,0xa8,0x84,0xd5,0xee,0x5a,0x7b}}, 720, 480, stdNTSC, vidYPbPr, 0},
	{{0x1d088d39,0x5eed,0x4295,{0x96,0x20,0xf8,0xff,0xdc,0x75,0x34,0x75}}, 640, 480, stdNTSC, vidYPbPr, 1},
	{{0x17a7a32c,0x07ae,0x4182,{0x87,0x32,0x47,0x6d,0x64,0x49,0x0a,0xcd}}, 720, 576, stdPAL, vidComposite, 0},
	{{0x7c89f367,0x79a8,0x4ead,{0xb9,0xe5,0x5a,0xa9,0x60,0x8c,0x6b,0x8e}}, 768, 576, stdPAL, vidComposite, 1},
	{{0x829627ab,0xd4b7,0x49e2,{0xa3,0x9d,0xaa,0xcd,0xed,0x33,0x48,0xac}}, 720, 576, stdPAL, vidSvideo, 0},
	{{0x817130f2,0xe5dc,0x479e,{0x8a,0xdd,0xc1,0x56,0xd1,0xe9,0x55,0x44}}, 768, 576, stdPAL, vidSvideo, 1},
	{{0x110a2fe6,0x33d4,0x4b84,{0x97,0x9e,0xa9,0xf2,0x13,0x9b,0x3c,0x25}}, 720, 576, stdPAL, vidRGB, 0},
	{{0xaba5fb75,0xaa3a,0x44d7,{0xa0,0xaa,0xd4,0x84,0x6d,0x15,0x91,0xb7}}, 768, 576, stdPAL, vidRGB, 1},
	{{0x788b9729,0x0161,0x49cd,{0xba,0xca,0xf6,0x40,0x4d,0x09,0x3f,0x77}}, 720, 576, stdPAL, vidYPbPr, 0},
	{{0xf7f35e81,0x6ed1,0x4cb5,{0x90,0xd6,0x3d,0xb2,0xca,0xaf,0x7e,0xa6}}, 768, 576, stdPAL, vidYPbPr, 1},
	{{0x250bdc44,0xd210,0x4654,{0x83,0x34,0x4e,0x1a,0xa9,0x6f,0xf8,0x75}}, 720, 480, stdNTSC, vidComposite, 0},
	{{0x846397ab,0x0649,0x4601,{0x89,0xbe,0xd0,0x08,0x14,0x87,0x8d,0x76}}, 1920, 1080, stdHD, vidYPbPr, 1},
	{{0xc177c941,0x79ce,0x4714,{0x84,0x2f,0x88,0x25,0x24,0xff,0xb4,0xc8}}, 1920, 1080, stdHD, vidRGB, 1},
	{{0x24e401d6,0x951d,0x41b2,{0xa5,0xae,0xd3,0xa1,0x45,0x93,0xff,0x69}}, 640, 480, stdVGA, vidRGB, 1},
	{{0xe56f3a21,0xa1ac,0x4884,{0xb7,0x44,0xad,0x69,0xe6,0x66,0x7e,0xbe}}, 1920, 1080, stdHDSDI, vidReserved, 1},
};
#define INPUT_COUNT ((int)(sizeof(g_aInputs) / sizeof(g_aInputs[0])))

/* The simulated boards: two of type A, one of type B. */
#define TRIGGER_COUNT 4
#define SERIAL_BUFFER 4096
typedef struct tagDPBOARD
{
	const GUID *pguidType;
	DWORD dwSerial;
	const char *pszName;
	DWORD dwVariant;
	LONG alAdjust[16][ADJUST_COUNT];
	BOOL bSerialSetup;
	DWORD dwSerialCount;
	BYTE abSerial[SERIAL_BUFFER];
	DWORD adwTrigger[TRIGGER_COUNT];
} DPBOARD;

static DPBOARD g_aBoards[] =
{
	{&guidDeviceTypeA, 1001, "Simulated capture board A1", 0, {{0}}, 0, 0, {0}, {trigInput, trigInput, trigLow, trigLow}},
	{&guidDeviceTypeA, 1002, "Simulated capture board A2", 0, {{0}}, 0, 0, {0}, {trigInput, trigInput, trigLow, trigLow}},
	{&guidDeviceTypeB, 2001, "Simulated capture board B1", 1, {{0}}, 0, 0, {0}, {trigInput, trigInput, trigLow, trigLow}},
};
#define BOARD_COUNT ((int)(sizeof(g_aBoards) / sizeof(g_aBoards[0])))
static const GUID *g_apguidTypes[] = {&guidDeviceTypeA, &guidDeviceTypeB};
static const char *g_apszTypeDesc[] = {"Simulated capture board, type A", "Simulated capture board, type B"};

/* Objects behind handles. */
enum { kindDevice = 1, kindSource, kindMemory, kindDest, kindConnection, kindPipe, kindPipeSource, kindInputSource };
enum { destMemory, destVGA, destContainer, destPipe, destVideoOut };

typedef struct tagDPDEVICE
{
	DPBOARD *pBoard;
	HANDLE ahSources[16];
	BOOL bCapturing, bStop, bFreeOnExit;
	pthread_t thCapture;
	dpCallbackProc pfnTrigger;
	void *lpTriggerUser;
} DPDEVICE;

typedef struct { LONG lWidth, lHeight, lRate; DWORD dwFrame; ULONGLONG ullDueNS; BYTE *pbFrame; } DPSOURCE;
typedef struct { DWORD dwSize; BYTE *pbData; } DPMEMORY;
typedef struct { HANDLE hMemory; LONG lWidth, lHeight; DWORD dwColorspace; } DPINPUTSOURCE;
typedef struct { const BYTE *pbData; LONG lWidth, lHeight, lRate; DWORD dwColorspace, dwBytes; ULONGLONG ftCapture; } DPFRAME;

struct tagDPPIPE;
typedef struct tagDPDEST
{
	int nType;
	LONG nRefs, nHandles;
	HANDLE hMemory;
	BYTE *pbOwn;
	LONG lWidth, lHeight;
	DWORD dwColorspace;
	BOOL bParams;
	LONG lX, lY, lParamWidth, lParamHeight;
	BYTE *pbCanvas;
	LONG lCanvasWidth, lCanvasHeight;
	DWORD dwFrameSize;
	dpCallbackProc pfnCallback;
	void *lpUser;
	struct tagDPDEST **ppMembers;
	LONG lMembers;
	struct tagDPPIPE *pPipe;
} DPDEST;

typedef struct { HANDLE hSource; DPDEST *pDest; } DPCONNECTION;

typedef struct tagDPPIPE
{
	BOOL bJPEG;
	DPPIPEPARAMS_JPEG jpeg;
	DPPIPEPARAMS_THROTTLE throttle;
	ULONGLONG ullAccumulated;
	HANDLE hIn, hOut;
	DPDEST *pInDest;
} DPPIPE;

typedef struct { GUID guid; DPVIDEOCONFIG config; } DPREGISTEREDCONFIG;

/* The handle table: a handle is an id that is never reused, so a stale one is refused. */
typedef struct { DWORD dwId; int nKind; void *pObj; } DPENTRY;
static DPENTRY *g_pEntries;
static int g_nEntries, g_nCapacity;
static DWORD g_dwNextId = 1;
static DPREGISTEREDCONFIG *g_pConfigs;
static int g_nConfigs;
static DWORD g_dwNextConfig = 1;
static pthread_mutex_t g_mutex = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static void dpLock(void) { pthread_mutex_lock(&g_mutex); }
static void dpUnlock(void) { pthread_mutex_unlock(&g_mutex); }

static HANDLE dpNewHandle(int nKind, void *pObj)
{
	if (g_nEntries == g_nCapacity)
	{
		g_nCapacity = g_nCapacity ? g_nCapacity * 2 : 64;
		g_pEntries = realloc(g_pEntries, g_nCapacity * sizeof(DPENTRY));
	}
	g_pEntries[g_nEntries].dwId = g_dwNextId++;
	g_pEntries[g_nEntries].nKind = nKind;
	g_pEntries[g_nEntries].pObj = pObj;
	return (HANDLE)(uintptr_t)g_pEntries[g_nEntries++].dwId;
}

static int dpFindEntry(HANDLE h, int nKind)
{
	int i;
	for (i = 0; h != NULL && i < g_nEntries; i++)
	{
		if ((uintptr_t)g_pEntries[i].dwId == (uintptr_t)h)
		{
			return g_pEntries[i].nKind == nKind ? i : -1;
		}
	}
	return -1;
}

static void *dpLookup(HANDLE h, int nKind)
{
	int i = dpFindEntry(h, nKind);
	return i < 0 ? NULL : g_pEntries[i].pObj;
}

static void dpRemoveHandle(HANDLE h, int nKind)
{
	int i = dpFindEntry(h, nKind);
	if (i >= 0)
	{
		g_pEntries[i] = g_pEntries[--g_nEntries];
	}
}

static BOOL dpGuidEqual(const GUID *pA, const GUID *pB)
{
	return memcmp(pA, pB, sizeof(GUID)) == 0;
}

static ULONGLONG dpNowNS(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (ULONGLONG)ts.tv_sec * 1000000000ULL + ts.tv_nsec;
}

/* The time as a FILETIME: 100 ns units since 1601-01-01 UTC. */
static ULONGLONG dpFileTimeNow(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_REALTIME, &ts);
	return ((ULONGLONG)ts.tv_sec + 11644473600ULL) * 10000000ULL + ts.tv_nsec / 100;
}

static void dpSleepUntil(ULONGLONG ullDueNS)
{
	ULONGLONG ullNow = dpNowNS();
	if (ullDueNS > ullNow)
	{
		usleep((useconds_t)((ullDueNS - ullNow) / 1000));
	}
}

static void dpCopyName(WORD *pwszOut, const char *pszIn, int nMax)
{
	int i;
	for (i = 0; i < nMax - 1 && pszIn[i]; i++)
	{
		pwszOut[i] = (BYTE)pszIn[i];
	}
	pwszOut[i] = 0;
}

/* ---- Colour conversion ---- */

/* Bytes of a width x height picture in a colorspace; 0 for a colorspace that is not valid. */
static DWORD dpFrameBytes(DWORD dwColorspace, LONG lWidth, LONG lHeight)
{
	DWORD dwPixels = (DWORD)lWidth * (DWORD)lHeight;
	switch (dwColorspace)
	{
	case csRGB32: return dwPixels * 4;
	case csRGB24: return dwPixels * 3;
	case csRGB16:
	case csRGB15: return dwPixels * 2;
	case csYUY2: return (DWORD)((lWidth + 1) / 2) * 4 * (DWORD)lHeight;
	case csPlanarYUV: return dwPixels + 2 * (DWORD)((lWidth + 1) / 2) * (DWORD)((lHeight + 1) / 2);
	case csMono8:
	case csRaw: return dwPixels;
	}
	return 0;
}

/* BT.601 studio range, as video carries it. */
static BYTE dpLuma(const BYTE *p) { return (BYTE)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16); }
static BYTE dpChromaU(const BYTE *p) { return (BYTE)(((-38 * p[2] - 74 * p[1] + 112 * p[0] + 128) >> 8) + 128); }
static BYTE dpChromaV(const BYTE *p) { return (BYTE)(((112 * p[2] - 94 * p[1] - 18 * p[0] + 128) >> 8) + 128); }

/* Converts an RGB32 picture (B,G,R,X bytes) into a colorspace. */
static void dpConvertFromRGB32(const BYTE *pbIn, LONG lWidth, LONG lHeight, DWORD dwColorspace, BYTE *pbOut)
{
	LONG x, y, lHalfWidth = (lWidth + 1) / 2, lHalfHeight = (lHeight + 1) / 2;
	for (y = 0; y < lHeight; y++)
	{
		const BYTE *pbRow = pbIn + (size_t)y * lWidth * 4;
		for (x = 0; x < lWidth; x++)
		{
			const BYTE *p = pbRow + x * 4;
			size_t i = (size_t)y * lWidth + x;
			WORD w;
			switch (dwColorspace)
			{
			case csRGB32:
				memcpy(pbOut + i * 4, p, 4);
				break;
			case csRGB24:
				memcpy(pbOut + i * 3, p, 3);
				break;
			case csRGB16:
			case csRGB15:
				w = dwColorspace == csRGB16
					? (WORD)(((p[2] >> 3) << 11) | ((p[1] >> 2) << 5) | (p[0] >> 3))
					: (WORD)(((p[2] >> 3) << 10) | ((p[1] >> 3) << 5) | (p[0] >> 3));
				pbOut[i * 2] = (BYTE)w;
				pbOut[i * 2 + 1] = (BYTE)(w >> 8);
				break;
			case csYUY2:
			{
				BYTE *pbPair = pbOut + ((size_t)y * lHalfWidth + x / 2) * 4;
				pbPair[(x & 1) * 2] = dpLuma(p);
				if ((x & 1) == 0)
				{
					const BYTE *pNext = x + 1 < lWidth ? p + 4 : p;
					pbPair[1] = (BYTE)((dpChromaU(p) + dpChromaU(pNext) + 1) / 2);
					pbPair[3] = (BYTE)((dpChromaV(p) + dpChromaV(pNext) + 1) / 2);
					pbPair[2] = dpLuma(pNext);
				}
				break;
			}
			case csPlanarYUV:
				/* The Y plane, then V, then U, each chroma sample taken from its 2x2 block's
				   top-left pixel. */
				pbOut[i] = dpLuma(p);
				if ((x & 1) == 0 && (y & 1) == 0)
				{
					size_t c = (size_t)(y / 2) * lHalfWidth + x / 2;
					size_t lPlane = (size_t)lHalfWidth * lHalfHeight;
					pbOut[(size_t)lWidth * lHeight + c] = dpChromaV(p);
					pbOut[(size_t)lWidth * lHeight + lPlane + c] = dpChromaU(p);
				}
				break;
			case csMono8:
				pbOut[i] = (BYTE)((77 * p[2] + 150 * p[1] + 29 * p[0] + 128) >> 8);
				break;
			case csRaw:
				/* An RGGB Bayer pattern. */
				pbOut[i] = (y & 1) == 0 ? ((x & 1) == 0 ? p[2] : p[1]) : ((x & 1) == 0 ? p[1] : p[0]);
				break;
			}
		}
	}
}

/* ---- Delivering frames ---- */

static void dpDeliverFromSource(HANDLE hSource, const DPFRAME *pFrame);

static void dpReleaseDest(DPDEST *pDest)
{
	LONG i;
	if (--pDest->nRefs > 0)
	{
		return;
	}
	for (i = 0; i < pDest->lMembers; i++)
	{
		dpReleaseDest(pDest->ppMembers[i]);
	}
	free(pDest->ppMembers);
	free(pDest->pbOwn);
	free(pDest->pbCanvas);
	free(pDest);
}

static void dpCallDest(DPDEST *pDest, const DPFRAME *pFrame, DWORD dwSize, LONG lWidth, LONG lHeight)
{
	DPDESTCALLBACKINFO info;
	pDest->dwFrameSize = dwSize;
	if (pDest->pfnCallback == NULL)
	{
		return;
	}
	memset(&info, 0, sizeof(info));
	info.ftCapture = pFrame->ftCapture;
	info.dwSize = dwSize;
	info.dwWidth = (DWORD)lWidth;
	info.dwHeight = (DWORD)lHeight;
	pDest->pfnCallback(pDest->lpUser, &info);
}

/* Memory and VGA destinations: the frame is scaled into the destination's rectangle, clipped,
   and converted into its colorspace; an encoded frame is copied unchanged. */
static void dpWriteFrame(DPDEST *pDest, const DPFRAME *pFrame)
{
	BYTE *pbOut;
	DWORD dwCapacity, dwSize;
	LONG lWidth, lHeight, lRectX, lRectY, lRectWidth, lRectHeight, x, y;
	if (pDest->nType == destMemory)
	{
		DPMEMORY *pMemory = dpLookup(pDest->hMemory, kindMemory);
		if (pMemory == NULL)
		{
			return;
		}
		pbOut = pMemory->pbData;
		dwCapacity = pMemory->dwSize;
	}
	else
	{
		pbOut = pDest->pbOwn;
		dwCapacity = dpFrameBytes(csRGB32, pDest->lWidth, pDest->lHeight);
	}
	if (pFrame->dwColorspace == csJPEG)
	{
		if (pFrame->dwBytes <= dwCapacity)
		{
			memcpy(pbOut, pFrame->pbData, pFrame->dwBytes);
			dpCallDest(pDest, pFrame, pFrame->dwBytes, pFrame->lWidth, pFrame->lHeight);
		}
		return;
	}
	if (pFrame->dwColorspace != csRGB32)
	{
		return;
	}
	lWidth = pDest->lWidth == -1 ? pFrame->lWidth : pDest->lWidth;
	lHeight = pDest->lHeight == -1 ? pFrame->lHeight : pDest->lHeight;
	dwSize = dpFrameBytes(pDest->dwColorspace, lWidth, lHeight);
	if (dwSize > dwCapacity)
	{
		return;
	}
	if (pDest->lCanvasWidth != lWidth || pDest->lCanvasHeight != lHeight)
	{
		free(pDest->pbCanvas);
		pDest->pbCanvas = calloc((size_t)lWidth * lHeight, 4);
		pDest->lCanvasWidth = lWidth;
		pDest->lCanvasHeight = lHeight;
	}
	lRectX = pDest->bParams ? pDest->lX : 0;
	lRectY = pDest->bParams ? pDest->lY : 0;
	lRectWidth = pDest->bParams ? pDest->lParamWidth : lWidth;
	lRectHeight = pDest->bParams ? pDest->lParamHeight : lHeight;
	for (y = lRectY < 0 ? 0 : lRectY; y < lRectY + lRectHeight && y < lHeight; y++)
	{
		LONG lSourceY = (LONG)((int64_t)(y - lRectY) * pFrame->lHeight / lRectHeight);
		for (x = lRectX < 0 ? 0 : lRectX; x < lRectX + lRectWidth && x < lWidth; x++)
		{
			LONG lSourceX = (LONG)((int64_t)(x - lRectX) * pFrame->lWidth / lRectWidth);
			memcpy(pDest->pbCanvas + ((size_t)y * lWidth + x) * 4, pFrame->pbData + ((size_t)lSourceY * pFrame->lWidth + lSourceX) * 4, 4);
		}
	}
	dpConvertFromRGB32(pDest->pbCanvas, lWidth, lHeight, pDest->dwColorspace, pbOut);
	dpCallDest(pDest, pFrame, dwSize, lWidth, lHeight);
}

static BOOL dpEncodeJPEG(const DPFRAME *pFrame, int nQuality, unsigned char **ppbJPEG, unsigned long *pulSize)
{
	struct jpeg_compress_struct cinfo;
	struct jpeg_error_mgr jerr;
	BYTE *pbRow = malloc((size_t)pFrame->lWidth * 3);
	LONG x;
	cinfo.err = jpeg_std_error(&jerr);
	jpeg_create_compress(&cinfo);
	*ppbJPEG = NULL;
	*pulSize = 0;
	jpeg_mem_dest(&cinfo, ppbJPEG, pulSize);
	cinfo.image_width = (JDIMENSION)pFrame->lWidth;
	cinfo.image_height = (JDIMENSION)pFrame->lHeight;
	cinfo.input_components = 3;
	cinfo.in_color_space = JCS_RGB;
	jpeg_set_defaults(&cinfo);
	jpeg_set_quality(&cinfo, nQuality, TRUE);
	jpeg_start_compress(&cinfo, TRUE);
	while (cinfo.next_scanline < cinfo.image_height)
	{
		const BYTE *pbIn = pFrame->pbData + (size_t)cinfo.next_scanline * pFrame->lWidth * 4;
		JSAMPROW row = pbRow;
		for (x = 0; x < pFrame->lWidth; x++)
		{
			pbRow[x * 3] = pbIn[x * 4 + 2];
			pbRow[x * 3 + 1] = pbIn[x * 4 + 1];
			pbRow[x * 3 + 2] = pbIn[x * 4];
		}
		jpeg_write_scanlines(&cinfo, &row, 1);
	}
	jpeg_finish_compress(&cinfo);
	jpeg_destroy_compress(&cinfo);
	free(pbRow);
	return *ppbJPEG != NULL;
}

static void dpPipeFrame(DPPIPE *pPipe, const DPFRAME *pFrame)
{
	if (pPipe->bJPEG)
	{
		unsigned char *pbJPEG;
		unsigned long ulSize;
		if (pFrame->dwColorspace != csRGB32 || !dpEncodeJPEG(pFrame, (int)pPipe->jpeg.dwQFactor, &pbJPEG, &ulSize))
		{
			return;
		}
		if (pPipe->jpeg.dwMaxCompressedSize == 0 || ulSize <= pPipe->jpeg.dwMaxCompressedSize)
		{
			DPFRAME encoded = *pFrame;
			encoded.pbData = pbJPEG;
			encoded.dwColorspace = csJPEG;
			encoded.dwBytes = (DWORD)ulSize;
			dpDeliverFromSource(pPipe->hOut, &encoded);
		}
		free(pbJPEG);
		return;
	}
	/* Counted by frames: each frame in adds Numerator, and a frame goes out for every
	   Denominator x the source's rate, so the output keeps Numerator / Denominator a second. */
	{
		ULONGLONG ullPerFrame = (ULONGLONG)pPipe->throttle.Denominator * (ULONGLONG)pFrame->lRate;
		if (pPipe->throttle.Numerator < ullPerFrame)
		{
			pPipe->ullAccumulated += pPipe->throttle.Numerator;
			if (pPipe->ullAccumulated < ullPerFrame)
			{
				return;
			}
			pPipe->ullAccumulated -= ullPerFrame;
		}
		dpDeliverFromSource(pPipe->hOut, pFrame);
	}
}

/* The video output shows the luma plane of what it gets. */
static void dpShowVideo(const DPFRAME *pFrame)
{
	const char *pszPath = getenv("JALNETOR_VIDEO_OUT");
	FILE *pFile;
	if (pszPath == NULL || *pszPath == 0 || (pFrame->dwColorspace != csPlanarYUV && pFrame->dwColorspace != csMono8))
	{
		return;
	}
	pFile = fopen(pszPath, "wb");
	if (pFile != NULL)
	{
		fprintf(pFile, "P5\n%d %d\n255\n", (int)pFrame->lWidth, (int)pFrame->lHeight);
		fwrite(pFrame->pbData, 1, (size_t)pFrame->lWidth * pFrame->lHeight, pFile);
		fclose(pFile);
	}
}

static void dpDeliverToDest(DPDEST *pDest, const DPFRAME *pFrame)
{
	LONG i;
	if (pDest->nHandles == 0)
	{
		return;
	}
	switch (pDest->nType)
	{
	case destMemory:
	case destVGA:
		dpWriteFrame(pDest, pFrame);
		break;
	case destContainer:
		for (i = 0; i < pDest->lMembers; i++)
		{
			dpDeliverToDest(pDest->ppMembers[i], pFrame);
		}
		break;
	case destPipe:
		if (pDest->pPipe != NULL)
		{
			dpPipeFrame(pDest->pPipe, pFrame);
		}
		break;
	case destVideoOut:
		dpShowVideo(pFrame);
		break;
	}
}

/* Hands a frame to every destination connected to a source. The destinations are gathered first,
   since a callback may call in again and change the handle table. */
static void dpDeliverFromSource(HANDLE hSource, const DPFRAME *pFrame)
{
	DPDEST **ppDests = malloc(sizeof(DPDEST *) * (g_nEntries + 1));
	int i, n = 0;
	for (i = 0; i < g_nEntries; i++)
	{
		DPCONNECTION *pConnection = g_pEntries[i].pObj;
		if (g_pEntries[i].nKind == kindConnection && pConnection->hSource == hSource)
		{
			ppDests[n] = pConnection->pDest;
			ppDests[n++]->nRefs++;
		}
	}
	for (i = 0; i < n; i++)
	{
		dpDeliverToDest(ppDests[i], pFrame);
		dpReleaseDest(ppDests[i]);
	}
	free(ppDests);
}

/* ---- Capture ---- */

/* Colour bars, with a white block that moves along the bottom from frame to frame. */
static void dpDrawTestPicture(DPSOURCE *pSource)
{
	static const BYTE abBars[8][3] = {{255,255,255},{0,255,255},{255,255,0},{0,255,0},{255,0,255},{0,0,255},{255,0,0},{0,0,0}};
	LONG x, y, lBlock = pSource->lWidth / 16, lBlockX = (LONG)((pSource->dwFrame * 8) % (DWORD)pSource->lWidth);
	for (y = 0; y < pSource->lHeight; y++)
	{
		for (x = 0; x < pSource->lWidth; x++)
		{
			BYTE *p = pSource->pbFrame + ((size_t)y * pSource->lWidth + x) * 4;
			const BYTE *pbBar = abBars[x * 8 / pSource->lWidth];
			if (y >= pSource->lHeight * 7 / 8)
			{
				pbBar = x >= lBlockX && x < lBlockX + lBlock ? abBars[0] : abBars[7];
			}
			p[0] = pbBar[0];
			p[1] = pbBar[1];
			p[2] = pbBar[2];
			p[3] = 0;
		}
	}
}

static void *dpCaptureThread(void *pv)
{
	DPDEVICE *pDevice = pv;
	dpLock();
	while (!pDevice->bStop)
	{
		int i;
		for (i = 0; i < 16; i++)
		{
			DPSOURCE *pSource = dpLookup(pDevice->ahSources[i], kindSource);
			ULONGLONG ullNow = dpNowNS(), ullPeriodNS;
			DPFRAME frame;
			if (pSource == NULL || ullNow < pSource->ullDueNS)
			{
				continue;
			}
			dpDrawTestPicture(pSource);
			frame.pbData = pSource->pbFrame;
			frame.lWidth = pSource->lWidth;
			frame.lHeight = pSource->lHeight;
			frame.lRate = pSource->lRate;
			frame.dwColorspace = csRGB32;
			frame.dwBytes = dpFrameBytes(csRGB32, pSource->lWidth, pSource->lHeight);
			frame.ftCapture = dpFileTimeNow();
			dpDeliverFromSource(pDevice->ahSources[i], &frame);
			if (pDevice->bStop)
			{
				break;
			}
			pSource->dwFrame++;
			/* The next frame is one period on, or one period from now when capture fell behind. */
			ullPeriodNS = 1000000000ULL / pSource->lRate;
			pSource->ullDueNS = (pSource->ullDueNS + ullPeriodNS < ullNow ? ullNow : pSource->ullDueNS) + ullPeriodNS;
		}
		dpUnlock();
		usleep(2000);
		dpLock();
	}
	if (pDevice->bFreeOnExit)
	{
		free(pDevice);
	}
	dpUnlock();
	return NULL;
}

/* Returns TRUE when called from the capture thread itself (a frame callback): that thread then
   ends by itself once the callback returns. */
static BOOL dpStopCapture(DPDEVICE *pDevice)
{
	if (pDevice->bCapturing)
	{
		pDevice->bStop = TRUE;
		pDevice->bCapturing = FALSE;
		if (pthread_equal(pDevice->thCapture, pthread_self()))
		{
			pthread_detach(pDevice->thCapture);
			return TRUE;
		}
		dpUnlock();
		pthread_join(pDevice->thCapture, NULL);
		dpLock();
	}
	return FALSE;
}

/* ---- Boards ---- */

int dpEnumDevices(HANDLE *pDeviceEnum, DEVICEINFO *pInfo)
{
	uintptr_t nType = (uintptr_t)*pDeviceEnum;
	int i;
	if (nType >= sizeof(g_apguidTypes) / sizeof(g_apguidTypes[0]))
	{
		return 1;
	}
	memset(pInfo, 0, sizeof(*pInfo));
	pInfo->guidDevice = *g_apguidTypes[nType];
	dpCopyName(pInfo->szDeviceDesc, g_apszTypeDesc[nType], 128);
	for (i = 0; i < BOARD_COUNT; i++)
	{
		pInfo->dwDeviceCount += g_aBoards[i].pguidType == g_apguidTypes[nType];
	}
	*pDeviceEnum = (HANDLE)(nType + 1);
	return 0;
}

HANDLE dpOpenDevice(GUID *guidDevice, LONG lDeviceIndex)
{
	int i;
	HANDLE hDevice = NULL;
	dpLock();
	for (i = 0; i < BOARD_COUNT; i++)
	{
		if (dpGuidEqual(guidDevice, &guidDeviceAny) || dpGuidEqual(guidDevice, g_aBoards[i].pguidType))
		{
			if (lDeviceIndex-- == 0)
			{
				DPDEVICE *pDevice = calloc(1, sizeof(DPDEVICE));
				pDevice->pBoard = &g_aBoards[i];
				hDevice = dpNewHandle(kindDevice, pDevice);
				break;
			}
		}
	}
	dpUnlock();
	return hDevice;
}

int dpCloseDevice(HANDLE hDevice)
{
	int i;
	DPDEVICE *pDevice;
	dpLock();
	pDevice = dpLookup(hDevice, kindDevice);
	if (pDevice == NULL)
	{
		dpUnlock();
		return -1;
	}
	dpRemoveHandle(hDevice, kindDevice);
	pDevice->bFreeOnExit = dpStopCapture(pDevice);
	for (i = 0; i < 16; i++)
	{
		DPSOURCE *pSource = dpLookup(pDevice->ahSources[i], kindSource);
		if (pSource != NULL)
		{
			dpRemoveHandle(pDevice->ahSources[i], kindSource);
			free(pSource->pbFrame);
			free(pSource);
		}
	}
	if (!pDevice->bFreeOnExit)
	{
		free(pDevice);
	}
	dpUnlock();
	return 0;
}

int dpGetHardwareInfo(HANDLE hDevice, void *pInfo)
{
	DPHARDWAREINFOBASE base;
	DWORD dwSize;
	DPDEVICE *pDevice;
	dpLock();
	pDevice = dpLookup(hDevice, kindDevice);
	if (pDevice == NULL || pInfo == NULL || (dwSize = *(DWORD *)pInfo) < sizeof(DWORD))
	{
		dpUnlock();
		return -1;
	}
	memset(&base, 0, sizeof(base));
	base.dwSerial = pDevice->pBoard->dwSerial;
	base.dwRev = 2;
	base.dwECOLevel = 1;
	dpCopyName(base.szwDeviceName, pDevice->pBoard->pszName, 64);
	base.dwDeviceVariant = pDevice->pBoard->dwVariant;
	if (dwSize > sizeof(base))
	{
		dwSize = sizeof(base);
	}
	memcpy((BYTE *)pInfo + sizeof(DWORD), (BYTE *)&base + sizeof(DWORD), dwSize - sizeof(DWORD));
	dpUnlock();
	return 0;
}

/* ---- Inputs, source configurations and adjustments ---- */

/* The configuration of an input GUID or of a registered one; FALSE for any other GUID. */
static BOOL dpFindConfiguration(const GUID *pguidConfig, DPVIDEOCONFIG *pConfig)
{
	int i;
	for (i = 0; i < INPUT_COUNT; i++)
	{
		if (dpGuidEqual(pguidConfig, &g_aInputs[i].guid))
		{
			memset(pConfig, 0, sizeof(*pConfig));
			pConfig->dwWidth = g_aInputs[i].dwWidth;
			pConfig->dwHeight = g_aInputs[i].dwHeight;
			pConfig->wStandard = g_aInputs[i].wStandard;
			pConfig->dwVideoType = g_aInputs[i].dwVideoType;
			pConfig->wSquarePixel = g_aInputs[i].wSquarePixel;
			return TRUE;
		}
	}
	for (i = 0; i < g_nConfigs; i++)
	{
		if (dpGuidEqual(pguidConfig, &g_pConfigs[i].guid))
		{
			*pConfig = g_pConfigs[i].config;
			return TRUE;
		}
	}
	return FALSE;
}

int dpGetSourceConfiguration(GUID *pguidConfig, DPVIDEOCONFIG *pVideoConfig)
{
	int nResult;
	dpLock();
	nResult = dpFindConfiguration(pguidConfig, pVideoConfig) ? 0 : -1;
	dpUnlock();
	return nResult;
}

int dpCreateSourceConfiguration(DPVIDEOCONFIG *pVideoConfig, GUID *pguidConfig)
{
	static const GUID guidBase = {0, 0x6a1e, 0x4c57, {0x9b, 0x3d, 0x51, 0x4d, 0x55, 0x4c, 0x41, 0x54}};
	dpLock();
	g_pConfigs = realloc(g_pConfigs, sizeof(DPREGISTEREDCONFIG) * (g_nConfigs + 1));
	g_pConfigs[g_nConfigs].guid = guidBase;
	g_pConfigs[g_nConfigs].guid.Data1 = g_dwNextConfig++;
	g_pConfigs[g_nConfigs].config = *pVideoConfig;
	*pguidConfig = g_pConfigs[g_nConfigs++].guid;
	dpUnlock();
	return 0;
}

int dpDeleteSourceConfiguration(GUID *pguidConfig)
{
	int i, nResult = -1;
	dpLock();
	for (i = 0; i < g_nConfigs; i++)
	{
		if (dpGuidEqual(pguidConfig, &g_pConfigs[i].guid))
		{
			g_pConfigs[i] = g_pConfigs[--g_nConfigs];
			nResult = 0;
			break;
		}
	}
	dpUnlock();
	return nResult;
}

HANDLE dpSetDeviceInput(HANDLE hDevice, GUID *guidInput, LONG lSourceNumber, LONG lInputIndex)
{
	DPVIDEOCONFIG config;
	DPDEVICE *pDevice;
	DPSOURCE *pSource;
	HANDLE hSource = NULL;
	dpLock();
	pDevice = dpLookup(hDevice, kindDevice);
	if (pDevice != NULL && lSourceNumber >= 0 && lSourceNumber < 16 && lInputIndex >= 0 && lInputIndex < 4
		&& dpFindConfiguration(guidInput, &config) && config.dwWidth > 0 && config.dwHeight > 0)
	{
		pSource = dpLookup(pDevice->ahSources[lSourceNumber], kindSource);
		if (pSource == NULL)
		{
			pSource = calloc(1, sizeof(DPSOURCE));
			pDevice->ahSources[lSourceNumber] = dpNewHandle(kindSource, pSource);
		}
		pSource->lWidth = (LONG)config.dwWidth;
		pSource->lHeight = (LONG)config.dwHeight;
		pSource->lRate = (config.wStandard == stdPAL || config.wStandard == stdSECAM) ? 25 : 30;
		pSource->pbFrame = realloc(pSource->pbFrame, dpFrameBytes(csRGB32, pSource->lWidth, pSource->lHeight));
		hSource = pDevice->ahSources[lSourceNumber];
	}
	dpUnlock();
	return hSource;
}

static LONG *dpFindAdjustment(HANDLE hDevice, LONG lIndex, const GUID *pguidAdjustment)
{
	DPDEVICE *pDevice = dpLookup(hDevice, kindDevice);
	int i;
	for (i = 0; pDevice != NULL && lIndex >= 0 && lIndex < 16 && i < ADJUST_COUNT; i++)
	{
		if (dpGuidEqual(pguidAdjustment, &g_aguidAdjust[i]))
		{
			return &pDevice->pBoard->alAdjust[lIndex][i];
		}
	}
	return NULL;
}

int dpSetInputAdjustment(HANDLE hDevice, LONG sourceNumber, GUID *guidAdjustment, LONG lValue)
{
	LONG *plAdjustment;
	dpLock();
	plAdjustment = dpFindAdjustment(hDevice, sourceNumber, guidAdjustment);
	if (plAdjustment != NULL)
	{
		*plAdjustment = lValue;
	}
	dpUnlock();
	return plAdjustment != NULL ? 0 : -1;
}

int dpGetInputAdjustment(HANDLE hDevice, LONG lIndex, GUID *guidAdjustment, LONG *plValue)
{
	LONG *plAdjustment;
	dpLock();
	plAdjustment = dpFindAdjustment(hDevice, lIndex, guidAdjustment);
	if (plAdjustment != NULL)
	{
		*plValue = *plAdjustment;
	}
	dpUnlock();
	return plAdjustment != NULL ? 0 : -1;
}

int dpCapture(HANDLE hDevice, BOOL bCapture)
{
	DPDEVICE *pDevice;
	dpLock();
	pDevice = dpLookup(hDevice, kindDevice);
	if (pDevice == NULL)
	{
		dpUnlock();
		return -1;
	}
	if (bCapture && !pDevice->bCapturing)
	{
		pDevice->bStop = FALSE;
		pDevice->bCapturing = pthread_create(&pDevice->thCapture, NULL, dpCaptureThread, pDevice) == 0;
	}
	else if (!bCapture)
	{
		dpStopCapture(pDevice);
	}
	dpUnlock();
	return 0;
}

/* ---- Device memory ---- */

HANDLE dpAllocateDeviceMemory(HANDLE hDevice, DWORD dwSize)
{
	DPMEMORY *pMemory;
	HANDLE hMemory;
	if (dwSize == 0)
	{
		return NULL;
	}
	pMemory = malloc(sizeof(DPMEMORY));
	pMemory->dwSize = dwSize;
	pMemory->pbData = calloc(1, dwSize);
	dpLock();
	hMemory = dpNewHandle(kindMemory, pMemory);
	dpUnlock();
	return hMemory;
}

HANDLE dpLockDeviceMemory(HANDLE hMemory)
{
	DPMEMORY *pMemory;
	dpLock();
	pMemory = dpLookup(hMemory, kindMemory);
	dpUnlock();
	return pMemory != NULL ? pMemory->pbData : NULL;
}

HANDLE dpUnlockDeviceMemory(HANDLE hMemory)
{
	DPMEMORY *pMemory;
	dpLock();
	pMemory = dpLookup(hMemory, kindMemory);
	dpUnlock();
	return pMemory != NULL ? hMemory : NULL;
}

BOOL dpFreeDeviceMemory(HANDLE hMemory)
{
	DPMEMORY *pMemory;
	dpLock();
	pMemory = dpLookup(hMemory, kindMemory);
	if (pMemory != NULL)
	{
		dpRemoveHandle(hMemory, kindMemory);
		free(pMemory->pbData);
		free(pMemory);
	}
	dpUnlock();
	return pMemory != NULL;
}

/* ---- Destinations ---- */

static HANDLE dpNewDest(int nType, DPDEST **ppDest)
{
	DPDEST *pDest = calloc(1, sizeof(DPDEST));
	pDest->nType = nType;
	pDest->nRefs = 1;
	pDest->nHandles = 1;
	*ppDest = pDest;
	return dpNewHandle(kindDest, pDest);
}

HANDLE dpCreateDestFromDeviceMemory(HANDLE hMem, LONG lWidth, LONG lHeight, DWORD dwColorspace)
{
	DPMEMORY *pMemory;
	DPDEST *pDest;
	HANDLE hDest = NULL;
	BOOL bAsTheyCome = lWidth == -1 || lHeight == -1;
	dpLock();
	pMemory = dpLookup(hMem, kindMemory);
	if (pMemory != NULL && dpFrameBytes(dwColorspace, 1, 1) != 0
		&& (bAsTheyCome || (lWidth > 0 && lHeight > 0 && dpFrameBytes(dwColorspace, lWidth, lHeight) <= pMemory->dwSize)))
	{
		hDest = dpNewDest(destMemory, &pDest);
		pDest->hMemory = hMem;
		pDest->lWidth = bAsTheyCome ? -1 : lWidth;
		pDest->lHeight = bAsTheyCome ? -1 : lHeight;
		pDest->dwColorspace = dwColorspace;
	}
	dpUnlock();
	return hDest;
}

HANDLE dpCreateDestFromVGA(GUID *lpguidDisplay, LONG x, LONG y, LONG lWidth, LONG lHeight)
{
	DPDEST *pDest;
	HANDLE hDest = NULL;
	dpLock();
	if (lWidth > 0 && lHeight > 0)
	{
		hDest = dpNewDest(destVGA, &pDest);
		pDest->pbOwn = calloc((size_t)lWidth * lHeight, 4);
		pDest->lWidth = lWidth;
		pDest->lHeight = lHeight;
		pDest->dwColorspace = csRGB32;
	}
	dpUnlock();
	return hDest;
}

HANDLE dpCreateSurfaceContainer(HANDLE *pDestSurfaces, LONG lCount)
{
	DPDEST *pContainer;
	HANDLE hDest = NULL;
	LONG i, lValid = 0;
	dpLock();
	for (i = 0; pDestSurfaces != NULL && i < lCount; i++)
	{
		lValid += dpLookup(pDestSurfaces[i], kindDest) != NULL;
	}
	if (lCount > 0 && lValid == lCount)
	{
		hDest = dpNewDest(destContainer, &pContainer);
		pContainer->ppMembers = malloc(sizeof(DPDEST *) * lCount);
		pContainer->lMembers = lCount;
		for (i = 0; i < lCount; i++)
		{
			pContainer->ppMembers[i] = dpLookup(pDestSurfaces[i], kindDest);
			pContainer->ppMembers[i]->nRefs++;
		}
	}
	dpUnlock();
	return hDest;
}

HANDLE dpDuplicateDest(HANDLE hDest)
{
	DPDEST *pDest;
	HANDLE hDuplicate = NULL;
	dpLock();
	pDest = dpLookup(hDest, kindDest);
	if (pDest != NULL)
	{
		pDest->nRefs++;
		pDest->nHandles++;
		hDuplicate = dpNewHandle(kindDest, pDest);
	}
	dpUnlock();
	return hDuplicate;
}

/* A destination whose last handle is deleted gets no more frames and calls nobody. */
BOOL dpDeleteDest(HANDLE hDest)
{
	DPDEST *pDest;
	dpLock();
	pDest = dpLookup(hDest, kindDest);
	if (pDest != NULL)
	{
		dpRemoveHandle(hDest, kindDest);
		if (--pDest->nHandles == 0)
		{
			pDest->pfnCallback = NULL;
		}
		dpReleaseDest(pDest);
	}
	dpUnlock();
	return pDest != NULL;
}

int dpSetDestParams(HANDLE hDest, LONG x, LONG y, LONG lWidth, LONG lHeight)
{
	DPDEST *pDest;
	dpLock();
	pDest = dpLookup(hDest, kindDest);
	if (pDest == NULL || lWidth <= 0 || lHeight <= 0)
	{
		dpUnlock();
		return -1;
	}
	pDest->bParams = TRUE;
	pDest->lX = x;
	pDest->lY = y;
	pDest->lParamWidth = lWidth;
	pDest->lParamHeight = lHeight;
	dpUnlock();
	return 0;
}

int dpSetDestCallback(HANDLE hDest, dpCallbackProc callback, void *lpUser)
{
	DPDEST *pDest;
	dpLock();
	pDest = dpLookup(hDest, kindDest);
	if (pDest != NULL)
	{
		pDest->pfnCallback = callback;
		pDest->lpUser = lpUser;
	}
	dpUnlock();
	return pDest != NULL ? 0 : -1;
}

int dpGetSurfaceData(HANDLE hDest, BYTE *lpBuffer, DWORD *pdwSize)
{
	DPDEST *pDest;
	const BYTE *pbFrame = NULL;
	int nResult = -1;
	dpLock();
	pDest = dpLookup(hDest, kindDest);
	if (pDest != NULL && pDest->nType == destMemory)
	{
		DPMEMORY *pMemory = dpLookup(pDest->hMemory, kindMemory);
		pbFrame = pMemory != NULL ? pMemory->pbData : NULL;
	}
	else if (pDest != NULL && pDest->nType == destVGA)
	{
		pbFrame = pDest->pbOwn;
	}
	if (pbFrame != NULL && *pdwSize >= pDest->dwFrameSize)
	{
		memcpy(lpBuffer, pbFrame, pDest->dwFrameSize);
		*pdwSize = pDest->dwFrameSize;
		nResult = 0;
	}
	dpUnlock();
	return nResult;
}

/* ---- Connections and pipe stages ---- */

HANDLE dpCreateSurfaceConnection(HANDLE hSource, HANDLE hDest)
{
	DPDEST *pDest;
	HANDLE hConnection = NULL;
	dpLock();
	pDest = dpLookup(hDest, kindDest);
	if (pDest != NULL && (dpLookup(hSource, kindSource) || dpLookup(hSource, kindPipeSource) || dpLookup(hSource, kindInputSource)))
	{
		DPCONNECTION *pConnection = malloc(sizeof(DPCONNECTION));
		pConnection->hSource = hSource;
		pConnection->pDest = pDest;
		pDest->nRefs++;
		hConnection = dpNewHandle(kindConnection, pConnection);
	}
	dpUnlock();
	return hConnection;
}

BOOL dpDeleteSurfaceConnection(HANDLE hConnection)
{
	DPCONNECTION *pConnection;
	dpLock();
	pConnection = dpLookup(hConnection, kindConnection);
	if (pConnection != NULL)
	{
		dpRemoveHandle(hConnection, kindConnection);
		dpReleaseDest(pConnection->pDest);
		free(pConnection);
	}
	dpUnlock();
	return pConnection != NULL;
}

/* Checks a stage's params as its kind reads them. */
static BOOL dpValidPipeParams(BOOL bJPEG, const void *pParams)
{
	const DPPIPEPARAMS_JPEG *pJPEG = pParams;
	const DPPIPEPARAMS_THROTTLE *pThrottle = pParams;
	if (bJPEG)
	{
		return pJPEG->dwSize == sizeof(DPPIPEPARAMS_JPEG) && pJPEG->dwQFactor >= 1 && pJPEG->dwQFactor <= 100;
	}
	return pThrottle->dwSize == sizeof(DPPIPEPARAMS_THROTTLE) && pThrottle->Denominator != 0;
}

static void dpStorePipeParams(DPPIPE *pPipe, const void *pParams)
{
	if (pPipe->bJPEG)
	{
		pPipe->jpeg = *(const DPPIPEPARAMS_JPEG *)pParams;
	}
	else
	{
		pPipe->throttle = *(const DPPIPEPARAMS_THROTTLE *)pParams;
	}
	pPipe->ullAccumulated = 0;
}

HANDLE dpCreatePipeStage(HANDLE hDevice, GUID *pguidPipe, void *pPipeParams)
{
	DPPIPE *pPipe;
	HANDLE hPipe = NULL;
	BOOL bJPEG = dpGuidEqual(pguidPipe, &guidJPEG);
	dpLock();
	if (dpLookup(hDevice, kindDevice) != NULL && (bJPEG || dpGuidEqual(pguidPipe, &guidThrottle)) && dpValidPipeParams(bJPEG, pPipeParams))
	{
		pPipe = calloc(1, sizeof(DPPIPE));
		pPipe->bJPEG = bJPEG;
		dpStorePipeParams(pPipe, pPipeParams);
		pPipe->hIn = dpNewDest(destPipe, &pPipe->pInDest);
		pPipe->pInDest->pPipe = pPipe;
		pPipe->pInDest->nRefs++;
		pPipe->hOut = dpNewHandle(kindPipeSource, pPipe);
		hPipe = dpNewHandle(kindPipe, pPipe);
	}
	dpUnlock();
	return hPipe;
}

BOOL dpDeletePipeStage(HANDLE hPipe)
{
	DPPIPE *pPipe;
	dpLock();
	pPipe = dpLookup(hPipe, kindPipe);
	if (pPipe != NULL)
	{
		dpRemoveHandle(hPipe, kindPipe);
		dpRemoveHandle(pPipe->hOut, kindPipeSource);
		dpDeleteDest(pPipe->hIn);
		pPipe->pInDest->pPipe = NULL;
		dpReleaseDest(pPipe->pInDest);
		free(pPipe);
	}
	dpUnlock();
	return pPipe != NULL;
}

HANDLE dpGetPipeDest(HANDLE hPipe)
{
	DPPIPE *pPipe;
	dpLock();
	pPipe = dpLookup(hPipe, kindPipe);
	dpUnlock();
	return pPipe != NULL ? pPipe->hIn : NULL;
}

HANDLE dpGetPipeSource(HANDLE hPipe)
{
	DPPIPE *pPipe;
	dpLock();
	pPipe = dpLookup(hPipe, kindPipe);
	dpUnlock();
	return pPipe != NULL ? pPipe->hOut : NULL;
}

/* ---- Video output ---- */

static BOOL dpValidInputSource(const DPSRCPARAMS_INPUTSOURCE *pParams)
{
	DPMEMORY *pMemory = dpLookup(pParams->SourceMemory, kindMemory);
	DWORD dwBytes = dpFrameBytes(pParams->Colorspace, (LONG)pParams->Width, (LONG)pParams->Height);
	return pParams->Size == sizeof(DPSRCPARAMS_INPUTSOURCE) && pMemory != NULL && pParams->Width > 0 && pParams->Height > 0
		&& dwBytes != 0 && dwBytes <= pMemory->dwSize;
}

HANDLE dpCreateDeviceSource(HANDLE Device, GUID *Source, const DPSRCPARAMS_INPUTSOURCE *SourceParams)
{
	HANDLE hSource = NULL;
	dpLock();
	if (dpLookup(Device, kindDevice) != NULL && dpGuidEqual(Source, &guidSrcInput) && dpValidInputSource(SourceParams))
	{
		DPINPUTSOURCE *pSource = malloc(sizeof(DPINPUTSOURCE));
		pSource->hMemory = SourceParams->SourceMemory;
		pSource->lWidth = (LONG)SourceParams->Width;
		pSource->lHeight = (LONG)SourceParams->Height;
		pSource->dwColorspace = SourceParams->Colorspace;
		hSource = dpNewHandle(kindInputSource, pSource);
	}
	dpUnlock();
	return hSource;
}

BOOL dpDeleteDeviceSource(HANDLE hSrc)
{
	DPINPUTSOURCE *pSource;
	dpLock();
	pSource = dpLookup(hSrc, kindInputSource);
	if (pSource != NULL)
	{
		dpRemoveHandle(hSrc, kindInputSource);
		free(pSource);
	}
	dpUnlock();
	return pSource != NULL;
}

HANDLE dpCreateDeviceDest(HANDLE hDevice, GUID *pguidDest, DPDESTPARAMS_VIDOUT *pDestParams)
{
	DPDEST *pDest;
	HANDLE hDest = NULL;
	dpLock();
	if (dpLookup(hDevice, kindDevice) != NULL && dpGuidEqual(pguidDest, &guidDestVideoOut)
		&& pDestParams->Size == sizeof(DPDESTPARAMS_VIDOUT) && pDestParams->dwVideoType <= vidReserved)
	{
		hDest = dpNewDest(destVideoOut, &pDest);
	}
	dpUnlock();
	return hDest;
}

int dpColorspaceConvert(DWORD dwColorspaceIn, void *pInput, LONG lWidth, LONG lHeight, DWORD dwColorspaceOut, void *pOutput)
{
	if (dwColorspaceIn != csRGB32 || pInput == NULL || pOutput == NULL || lWidth <= 0 || lHeight <= 0 || dpFrameBytes(dwColorspaceOut, 1, 1) == 0)
	{
		return -1;
	}
	dpConvertFromRGB32(pInput, lWidth, lHeight, dwColorspaceOut, pOutput);
	return 0;
}

/* On a stage, replaces its params; on a device source, takes the new picture and sends it to
   every destination connected to the source. */
int dpSetPipeParams(HANDLE hPipe, void *pPipeParams)
{
	DPPIPE *pPipe;
	DPINPUTSOURCE *pSource;
	int nResult = -1;
	dpLock();
	pPipe = dpLookup(hPipe, kindPipe);
	pSource = dpLookup(hPipe, kindInputSource);
	if (pPipe != NULL && dpValidPipeParams(pPipe->bJPEG, pPipeParams))
	{
		dpStorePipeParams(pPipe, pPipeParams);
		nResult = 0;
	}
	else if (pSource != NULL && dpValidInputSource(pPipeParams))
	{
		const DPSRCPARAMS_INPUTSOURCE *pParams = pPipeParams;
		DPFRAME frame;
		pSource->hMemory = pParams->SourceMemory;
		pSource->lWidth = (LONG)pParams->Width;
		pSource->lHeight = (LONG)pParams->Height;
		pSource->dwColorspace = pParams->Colorspace;
		frame.pbData = ((DPMEMORY *)dpLookup(pSource->hMemory, kindMemory))->pbData;
		frame.lWidth = pSource->lWidth;
		frame.lHeight = pSource->lHeight;
		frame.lRate = 0;
		frame.dwColorspace = pSource->dwColorspace;
		frame.dwBytes = dpFrameBytes(frame.dwColorspace, frame.lWidth, frame.lHeight);
		frame.ftCapture = dpFileTimeNow();
		dpDeliverFromSource(hPipe, &frame);
		nResult = 0;
	}
	dpUnlock();
	return nResult;
}

/* ---- Serial port: a loopback plug ---- */

static DPBOARD *dpSerialBoard(HANDLE hDevice, LONG *plBytes)
{
	DPDEVICE *pDevice = dpLookup(hDevice, kindDevice);
	return pDevice != NULL && pDevice->pBoard->bSerialSetup && plBytes != NULL && *plBytes >= 0 ? pDevice->pBoard : NULL;
}

int dpSetupSerial(HANDLE hDevice, LONG lBaud, LONG lDataBits, LONG lParity, LONG lStopBits)
{
	DPDEVICE *pDevice;
	dpLock();
	pDevice = dpLookup(hDevice, kindDevice);
	if (pDevice == NULL || lBaud <= 0 || lDataBits < 5 || lDataBits > 8 || lParity < 0 || lParity > 4 || lStopBits < 1 || lStopBits > 2)
	{
		dpUnlock();
		return -1;
	}
	pDevice->pBoard->bSerialSetup = TRUE;
	pDevice->pBoard->dwSerialCount = 0;
	dpUnlock();
	return 0;
}

int dpSendSerial(HANDLE hDevice, BYTE *pData, LONG *plBytes, LONG lTimeoutMS)
{
	DPBOARD *pBoard;
	DWORD dwCount;
	dpLock();
	pBoard = dpSerialBoard(hDevice, plBytes);
	if (pBoard == NULL)
	{
		dpUnlock();
		return -1;
	}
	dwCount = (DWORD)*plBytes;
	if (dwCount > SERIAL_BUFFER - pBoard->dwSerialCount)
	{
		dwCount = SERIAL_BUFFER - pBoard->dwSerialCount;
	}
	memcpy(pBoard->abSerial + pBoard->dwSerialCount, pData, dwCount);
	pBoard->dwSerialCount += dwCount;
	*plBytes = (LONG)dwCount;
	dpUnlock();
	return 0;
}

int dpRecvSerial(HANDLE hDevice, BYTE *pData, LONG *plBytes, LONG lTimeoutMS)
{
	DPBOARD *pBoard;
	DWORD dwCount;
	ULONGLONG ullDeadline = dpNowNS() + (ULONGLONG)(lTimeoutMS > 0 ? lTimeoutMS : 0) * 1000000ULL;
	dpLock();
	pBoard = dpSerialBoard(hDevice, plBytes);
	if (pBoard == NULL)
	{
		dpUnlock();
		return -1;
	}
	while (pBoard->dwSerialCount == 0 && dpNowNS() < ullDeadline)
	{
		dpUnlock();
		usleep(1000);
		dpLock();
	}
	dwCount = pBoard->dwSerialCount < (DWORD)*plBytes ? pBoard->dwSerialCount : (DWORD)*plBytes;
	memcpy(pData, pBoard->abSerial, dwCount);
	memmove(pBoard->abSerial, pBoard->abSerial + dwCount, pBoard->dwSerialCount - dwCount);
	pBoard->dwSerialCount -= dwCount;
	*plBytes = (LONG)dwCount;
	dpUnlock();
	return 0;
}

/* ---- Trigger lines: 0 and 1 are inputs, 2 and 3 outputs ---- */

/* Sets a line and, when it changes, calls the trigger callback of every open handle of its board. */
static void dpChangeTrigger(DPBOARD *pBoard, LONG lIndex, DWORD dwState)
{
	DPTRIGGERINFO trigger;
	DPTRIGGERCALLBACKINFO info;
	DPDEVICE **ppDevices;
	int i, n = 0;
	if (pBoard->adwTrigger[lIndex] == dwState)
	{
		return;
	}
	pBoard->adwTrigger[lIndex] = dwState;
	memset(&trigger, 0, sizeof(trigger));
	memset(&info, 0, sizeof(info));
	trigger.dwIndex = (DWORD)lIndex;
	trigger.dwState = dwState;
	info.dwCount = 1;
	info.pTriggerInfo = &trigger;
	ppDevices = malloc(sizeof(DPDEVICE *) * (g_nEntries + 1));
	for (i = 0; i < g_nEntries; i++)
	{
		DPDEVICE *pDevice = g_pEntries[i].pObj;
		if (g_pEntries[i].nKind == kindDevice && pDevice->pBoard == pBoard && pDevice->pfnTrigger != NULL)
		{
			ppDevices[n++] = pDevice;
		}
	}
	for (i = 0; i < n; i++)
	{
		ppDevices[i]->pfnTrigger(ppDevices[i]->lpTriggerUser, &info);
	}
	free(ppDevices);
}

static DPBOARD *dpTriggerBoard(HANDLE hDevice, LONG lIndex)
{
	DPDEVICE *pDevice = dpLookup(hDevice, kindDevice);
	return pDevice != NULL && lIndex >= 0 && lIndex < TRIGGER_COUNT ? pDevice->pBoard : NULL;
}

int dpGetTriggerCount(HANDLE hDevice)
{
	int nResult;
	dpLock();
	nResult = dpLookup(hDevice, kindDevice) != NULL ? TRIGGER_COUNT : -1;
	dpUnlock();
	return nResult;
}

int dpGetTriggerCaps(HANDLE hDevice, LONG lIndex, DWORD *pdwCaps)
{
	DPBOARD *pBoard;
	dpLock();
	pBoard = dpTriggerBoard(hDevice, lIndex);
	if (pBoard != NULL)
	{
		*pdwCaps = lIndex < 2 ? capsInput : capsOutput;
	}
	dpUnlock();
	return pBoard != NULL ? 0 : -1;
}

int dpGetTriggerState(HANDLE hDevice, LONG lIndex, DWORD *pdwState)
{
	DPBOARD *pBoard;
	dpLock();
	pBoard = dpTriggerBoard(hDevice, lIndex);
	if (pBoard != NULL)
	{
		*pdwState = pBoard->adwTrigger[lIndex];
	}
	dpUnlock();
	return pBoard != NULL ? 0 : -1;
}

int dpSetTriggerState(HANDLE hDevice, LONG lIndex, DWORD dwState)
{
	DPBOARD *pBoard;
	dpLock();
	pBoard = dpTriggerBoard(hDevice, lIndex);
	if (pBoard == NULL || lIndex < 2 || (dwState != trigLow && dwState != trigHigh))
	{
		dpUnlock();
		return -1;
	}
	dpChangeTrigger(pBoard, lIndex, dwState);
	dpUnlock();
	return 0;
}

typedef struct { DPBOARD *pBoard; LONG lIndex; ULONGLONG ullStartNS; LONG alTransitionUS[2]; } DPPULSE;

static void *dpPulseThread(void *pv)
{
	DPPULSE *pPulse = pv;
	int i;
	if (pPulse->alTransitionUS[1] != 0 && (pPulse->alTransitionUS[0] == 0 || pPulse->alTransitionUS[1] < pPulse->alTransitionUS[0]))
	{
		LONG lFirst = pPulse->alTransitionUS[1];
		pPulse->alTransitionUS[1] = pPulse->alTransitionUS[0];
		pPulse->alTransitionUS[0] = lFirst;
	}
	for (i = 0; i < 2 && pPulse->alTransitionUS[i] != 0; i++)
	{
		dpSleepUntil(pPulse->ullStartNS + (ULONGLONG)pPulse->alTransitionUS[i] * 1000ULL);
		dpLock();
		dpChangeTrigger(pPulse->pBoard, pPulse->lIndex, pPulse->pBoard->adwTrigger[pPulse->lIndex] == trigHigh ? trigLow : trigHigh);
		dpUnlock();
	}
	free(pPulse);
	return NULL;
}

/* The stand-in has no video sync and its inputs never change, so every start condition starts at
   once; lGrabUS is taken and unused. */
int dpSetTriggerStateEx(HANDLE hDevice, LONG lIndex, DWORD dwInitState, LONG lTransition1US, LONG lTransition2US, LONG lGrabUS, DWORD dwTriggerStart)
{
	DPBOARD *pBoard;
	DPPULSE *pPulse;
	pthread_t thPulse;
	BOOL bStart = dwTriggerStart <= 0x01 || (dwTriggerStart >= 0x100 && dwTriggerStart <= 0x109)
		|| (dwTriggerStart >= 0x1010 && dwTriggerStart <= 0x1031 && (dwTriggerStart & 0xf) <= 9);
	dpLock();
	pBoard = dpTriggerBoard(hDevice, lIndex);
	if (pBoard == NULL || lIndex < 2 || (dwInitState != trigLow && dwInitState != trigHigh) || !bStart
		|| lTransition1US < 0 || lTransition2US < 0 || lGrabUS < 0)
	{
		dpUnlock();
		return -1;
	}
	dpChangeTrigger(pBoard, lIndex, dwInitState);
	pPulse = malloc(sizeof(DPPULSE));
	pPulse->pBoard = pBoard;
	pPulse->lIndex = lIndex;
	pPulse->ullStartNS = dpNowNS();
	pPulse->alTransitionUS[0] = lTransition1US;
	pPulse->alTransitionUS[1] = lTransition2US;
	if (pthread_create(&thPulse, NULL, dpPulseThread, pPulse) == 0)
	{
		pthread_detach(thPulse);
	}
	else
	{
		free(pPulse);
	}
	dpUnlock();
	return 0;
}

int dpSetTriggerCallback(HANDLE hDevice, dpCallbackProc callback, void *lpUser)
{
	DPDEVICE *pDevice;
	dpLock();
	pDevice = dpLookup(hDevice, kindDevice);
	if (pDevice != NULL)
	{
		pDevice->pfnTrigger = callback;
		pDevice->lpTriggerUser = lpUser;
	}
	dpUnlock();
	return pDevice != NULL ? 0 : -1;
}

/* ---- The board's internal object: a minimal COM object ---- */

typedef struct tagDPUNKNOWN DPUNKNOWN;
typedef struct
{
	HRESULT (*QueryInterface)(DPUNKNOWN *pThis, const GUID *piid, void **ppv);
	DWORD (*AddRef)(DPUNKNOWN *pThis);
	DWORD (*Release)(DPUNKNOWN *pThis);
} DPUNKNOWNVTBL;
struct tagDPUNKNOWN { const DPUNKNOWNVTBL *lpVtbl; LONG nRefs; };

static DWORD dpUnknownAddRef(DPUNKNOWN *pThis)
{
	return (DWORD)__sync_add_and_fetch(&pThis->nRefs, 1);
}

static DWORD dpUnknownRelease(DPUNKNOWN *pThis)
{
	LONG nRefs = __sync_sub_and_fetch(&pThis->nRefs, 1);
	if (nRefs == 0)
	{
		free(pThis);
	}
	return (DWORD)nRefs;
}

static HRESULT dpUnknownQueryInterface(DPUNKNOWN *pThis, const GUID *piid, void **ppv)
{
	if (ppv == NULL)
	{
		return E_POINTER;
	}
	*ppv = NULL;
	if (!dpGuidEqual(piid, &IID_IUnknown))
	{
		return E_NOINTERFACE;
	}
	dpUnknownAddRef(pThis);
	*ppv = pThis;
	return S_OK;
}

static const DPUNKNOWNVTBL g_unknownVtbl = {dpUnknownQueryInterface, dpUnknownAddRef, dpUnknownRelease};

int dpGetInterfaceFromHandle(HANDLE hHandle, const GUID *const piid, void **const ppv)
{
	DPDEVICE *pDevice;
	DPUNKNOWN *pUnknown;
	if (ppv == NULL)
	{
		return E_POINTER;
	}
	*ppv = NULL;
	dpLock();
	pDevice = dpLookup(hHandle, kindDevice);
	dpUnlock();
	if (pDevice == NULL)
	{
		return E_HANDLE;
	}
	if (!dpGuidEqual(piid, &IID_IUnknown))
	{
		return E_NOINTERFACE;
	}
	pUnknown = malloc(sizeof(DPUNKNOWN));
	pUnknown->lpVtbl = &g_unknownVtbl;
	pUnknown->nRefs = 1;
	*ppv = pUnknown;
	return S_OK;
}
