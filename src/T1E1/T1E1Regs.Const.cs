/*
 * Names the bit fields of a 17-byte register image and the array index of each register byte;
 * T1E1Regs.cs uses these values to read and write that image. Each field has a mask, its codes,
 * and a pair of index constants: the 1xx index holds the p15 copy of the field and the 0xx index
 * holds the p16 copy.
 */
namespace Comms
{
	partial class T1E1Regs
	{
		#region configuration masks
		/// <summary>
		/// Bits within the control byte at index CONFIG_CONTROL. The low-frequency bits belong to
		/// p13 and p14, and the long-haul and SSM bits to p15 and p16. FREQ_2048 is set only in E1
		/// mode.
		/// </summary>
		private const uint CONFIG_CONTROL_LOW_FREQ_P13 = 0x04;
		private const uint CONFIG_CONTROL_LOW_FREQ_P14 = 0x02;
		private const uint CONFIG_CONTROL_LONGHAUL_P15 = 0x20;
		private const uint CONFIG_CONTROL_LONGHAUL_P16 = 0x10;
		private const uint CONFIG_CONTROL_SSM_OFF_P15 = 0x40;
		private const uint CONFIG_CONTROL_SSM_OFF_P16 = 0x08;
		private const uint CONFIG_CONTROL_FREQ_2048 = 0x01;
		private const uint CONFIG_CONTROL = 0x00;

		/// <summary>
		/// The mode field spans bits 0 and 3 of the 020/120 bytes. J1 sets both bits, T1 only bit 0
		/// and E1 neither, so a masked value of 0x08 matches no mode.
		/// </summary>
		private const uint CONFIG_X20_MODE_MASK = 0x09;
		private const uint CONFIG_X20_MODE_T1 = 0x01;
		private const uint CONFIG_X20_MODE_J1 = 0x09;
		private const uint CONFIG_X20_MODE_E1 = 0x00;

		/// <summary>
		/// Bits 1 and 2 of the same bytes hold T1/J1 framing. SUPER is zero, so it is written only
		/// by clearing the field.
		/// </summary>
		private const uint CONFIG_X20_T1J1_FRAMING_MASK = 0x06;
		private const uint CONFIG_X20_T1J1_FRAMING_SUPER = 0x00;
		private const uint CONFIG_X20_T1J1_FRAMING_EXT_SUPER = 0x02;
		private const uint CONFIG_X20_T1J1_FRAMING_DIG_MULTI = 0x04;
		private const uint CONFIG_X20_T1J1_FRAMING_SLC96 = 0x06;

		/// <summary>
		/// These are indices into the register array, not bit masks. The indices run from 0x00 to
		/// 0x10 and cover all 17 bytes.
		/// </summary>
		private const uint CONFIG_020 = 0x01;
		private const uint CONFIG_120 = 0x02;

		private const uint CONFIG_X22_ENCODING_MASK = 0x01;
		private const uint CONFIG_X22_ENCODING_AMI = 0x01;
		private const uint CONFIG_X22_ENCODING_B8ZS_HDB3 = 0x00;

		private const uint CONFIG_022 = 0x03;
		private const uint CONFIG_122 = 0x04;

		/// <summary>
		/// The low nibble is shared: outside E1 it holds a cable-length or build-out code, and in
		/// E1 it holds the resistor selection. Several names share one value (0x01, 0x02), so what
		/// a code means depends on the mode and on the long-haul bit.
		/// </summary>
		private const uint CONFIG_X23_W_SHAPER_MASK = 0x0f;
		private const uint CONFIG_X23_W_SHAPER_75_OHM = 0x00;
		private const uint CONFIG_X23_W_SHAPER_120_OHM = 0x01;
		private const uint CONFIG_X23_W_SHAPER_EXTERNAL = 0x01;
		private const uint CONFIG_X23_W_SHAPER_0_655 = 0x02;
		private const uint CONFIG_X23_W_SHAPER_0DB_LBO = 0x02;
		private const uint CONFIG_X23_W_SHAPER_0_133 = 0x02;
		private const uint CONFIG_X23_W_SHAPER_133_266 = 0x03;
		private const uint CONFIG_X23_W_SHAPER_266_399 = 0x04;
		private const uint CONFIG_X23_W_SHAPER_399_533 = 0x05;
		private const uint CONFIG_X23_W_SHAPER_533_655 = 0x06;
		private const uint CONFIG_X23_W_SHAPER_75DB_LBO = 0x09;
		private const uint CONFIG_X23_W_SHAPER_150DB_LBO = 0x0a;
		private const uint CONFIG_X23_W_SHAPER_225DB_LBO = 0x0b;
		private const uint CONFIG_X23_TX_HIZ_MASK = 0x10;
		private const uint CONFIG_X23_TX_HIZ_HIGH_IMPEDANCE = 0x10;
		private const uint CONFIG_X23_TX_HIZ_NORMAL = 0x00;

		private const uint CONFIG_023 = 0x05;
		private const uint CONFIG_123 = 0x06;

		private const uint CONFIG_X32_IMPEDANCE_MASK = 0x38;
		private const uint CONFIG_X32_IMPEDANCE_75_INT = 0x00;
		private const uint CONFIG_X32_IMPEDANCE_120_INT = 0x08;
		private const uint CONFIG_X32_IMPEDANCE_100_INT = 0x10;
		private const uint CONFIG_X32_IMPEDANCE_110_INT = 0x18;
		private const uint CONFIG_X32_IMPEDANCE_9_4_EXT = 0x20;

		private const uint CONFIG_032 = 0x07;
		private const uint CONFIG_132 = 0x08;

		/// <summary>
		/// NONE (0x01) is also checked in T1/J1 mode, to tell an unframed port from one whose
		/// framing sits in the 020/120 bytes.
		/// </summary>
		private const uint CONFIG_X62_FRAMING_MASK = 0x0f;
		private const uint CONFIG_X62_FRAMING_BASIC = 0x00;
		private const uint CONFIG_X62_FRAMING_NONE = 0x01;
		private const uint CONFIG_X62_FRAMING_CRC_MULTI = 0x02;
		private const uint CONFIG_X62_FRAMING_CAS_MULTI = 0x06;
		private const uint CONFIG_X62_FRAMING_MOD_CRC_MULTI = 0x0a;

		private const uint CONFIG_062 = 0x09;
		private const uint CONFIG_162 = 0x0a;

		/// <summary>
		/// A masked value of 0 or 0x03 decodes as no fill pattern.
		/// </summary>
		private const uint CONFIG_X6C_FILL_MASK = 0x03;
		private const uint CONFIG_X6C_FILL_ALL_ONES = 0x01;
		private const uint CONFIG_X6C_FILL_ALL_ZEROS = 0x02;

		private const uint CONFIG_06C = 0x0b;
		private const uint CONFIG_16C = 0x0c;

		private const uint CONFIG_043 = 0x0d;
		private const uint CONFIG_143 = 0x0e;

		private const uint CONFIG_070 = 0x0f;
		private const uint CONFIG_170 = 0x10;
		#endregion
	}
}
