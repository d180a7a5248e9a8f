/*
 * Translates MileageCarTypeEnum values to and from the upper-case string codes used in JSON, and
 * is attached to MileageCarType.CarType through a JsonConverter attribute. ReadJson runs a chain
 * of exact string comparisons against the constants below and returns the first matching enum
 * member, or UNKNOWN when nothing matches. WriteJson checks the same members in the same order as
 * nested if/else blocks and serializes the paired constant, falling back to UNKNOWN_CAR_TYPE. Both
 * chains must stay in step: a member added to the enum but not to both chains reads back as
 * UNKNOWN and writes as UNKNOWN_CAR_TYPE.
 */
using System;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
	/// <summary>
	/// Holds no instance state, so every result depends only on the token or value passed in.
	/// </summary>
	public class MileageCarTypeEnumJsonConverter : JsonConverter
	{
		/// <summary>
		/// Each constant is the exact wire string for one enum member. The names match the enum
		/// members except PRIVATE_CAR_TYPE, COMPANY_CAR_DIESEL_TYPE, COMPANY_CAR_OTHER_TYPE and
		/// UNKNOWN_CAR_TYPE. Both chains use these constants, so changing a value changes both what
		/// is written and what incoming text is recognised.
		/// </summary>
		public const string PRIVATE_CAR_TYPE = "PRIVATE_CAR";
		public const string COMPANY_CAR_DIESEL_TYPE = "COMPANY_CAR_DIESEL";
		public const string COMPANY_CAR_OTHER_TYPE = "COMPANY_CAR_OTHER";
		public const string COMPANY_CAR_ELECTRICITY = "COMPANY_CAR_ELECTRICITY";
		public const string MOTOR_CYCLE_GT_125CC = "MOTOR_CYCLE_GT_125CC";
		public const string MOTOR_CYCLE_LTE_125CC = "MOTOR_CYCLE_LTE_125CC";
		public const string SNOW_MOBILE = "SNOW_MOBILE";
		public const string BOAT_WITH_ENGINE = "BOAT_WITH_ENGINE";
		public const string COMPANY_CAR = "COMPANY_CAR";
		public const string MOTOR_CYCLE = "MOTOR_CYCLE";
		public const string MOPED = "MOPED";
		public const string ALL_TERRAIN_VEHICLE = "ALL_TERRAIN_VEHICLE";
		public const string BOAT_WITH_ENGINE_GT_50HK = "BOAT_WITH_ENGINE_GT_50HK";
		public const string BOAT_WITH_ENGINE_LTE_50HK = "BOAT_WITH_ENGINE_LTE_50HK";
		public const string PRIVATE_CAR_OR_MOTOR_CYCLE = "PRIVATE_CAR_OR_MOTOR_CYCLE";
		public const string PRIVATE_CYCLE_OR_MOPED = "PRIVATE_CYCLE_OR_MOPED";
		public const string OTHER_VEHICLE = "OTHER_VEHICLE";
		/// <summary>
		/// Written for any value that matches none of the 26 named members. ReadJson has no branch
		/// for it, so reading it back falls through to UNKNOWN like any other unmatched text.
		/// </summary>
		public const string UNKNOWN_CAR_TYPE = "";
		public const string COMPANY_CAR_LTE_1400CC_PETROL = "COMPANY_CAR_LTE_1400CC_PETROL";
		public const string COMPANY_CAR_LTE_1400CC_LPG = "COMPANY_CAR_LTE_1400CC_LPG";
		public const string COMPANY_CAR_LTE_1600CC_DIESEL = "COMPANY_CAR_LTE_1600CC_DIESEL";
		public const string COMPANY_CAR_1401_2000CC_PETROL = "COMPANY_CAR_1401_2000CC_PETROL";
		public const string COMPANY_CAR_1401_2000CC_LPG = "COMPANY_CAR_1401_2000CC_LPG";
		public const string COMPANY_CAR_1601_2000CC_DIESEL = "COMPANY_CAR_1601_2000CC_DIESEL";
		public const string COMPANY_CAR_GT_2000CC_PETROL = "COMPANY_CAR_GT_2000CC_PETROL";
		public const string COMPANY_CAR_GT_2000CC_LPG = "COMPANY_CAR_GT_2000CC_LPG";
		public const string COMPANY_CAR_GT_2000CC_DIESEL = "COMPANY_CAR_GT_2000CC_DIESEL";

		/// <summary>
		/// Returns true for any type, so this check narrows nothing. Which properties use the
		/// converter is decided by the JsonConverter attribute on MileageCarType.CarType.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			return true;
		}

		/// <summary>
		/// Both directions are enabled, so Json.NET calls ReadJson when deserializing and WriteJson
		/// when serializing, in place of its default enum handling.
		/// </summary>
		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// reader.Value is compared with object.Equals, which for a string token is an ordinal,
		/// case-sensitive match. "COMPANY_CAR" returns COMPANY_CAR, while "company_car" or "
		/// COMPANY_CAR" fall through to UNKNOWN. A numeric token such as 3 arrives as a boxed
		/// number, which never equals a string, so it also yields UNKNOWN. A null token leaves
		/// reader.Value null, so the first Equals call throws NullReferenceException.
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
			JsonSerializer serializer)
		{
			// Every test is an exact comparison, so each string matches at most one constant. The
			// order of the checks therefore does not change the result; it only decides how many
			// comparisons run before a match.
			if (reader.Value.Equals(PRIVATE_CAR_TYPE))
			{
				return MileageCarTypeEnum.PRIVATE_CAR;
			}
			if (reader.Value.Equals(COMPANY_CAR_DIESEL_TYPE))
			{
				return MileageCarTypeEnum.COMPANY_CAR_DIESEL;
			}
			if (reader.Value.Equals(COMPANY_CAR_OTHER_TYPE))
			{
				return MileageCarTypeEnum.COMPANY_CAR_OTHER;
			}
			if (reader.Value.Equals(COMPANY_CAR_ELECTRICITY))
			{
				return MileageCarTypeEnum.COMPANY_CAR_ELECTRICITY;
			}
			if (reader.Value.Equals(MOTOR_CYCLE_GT_125CC))
			{
				return MileageCarTypeEnum.MOTOR_CYCLE_GT_125CC;
			}
			if (reader.Value.Equals(MOTOR_CYCLE_LTE_125CC))
			{
				return MileageCarTypeEnum.MOTOR_CYCLE_LTE_125CC;
			}
			if (reader.Value.Equals(SNOW_MOBILE))
			{
				return MileageCarTypeEnum.SNOW_MOBILE;
			}
			if (reader.Value.Equals(BOAT_WITH_ENGINE))
			{
				return MileageCarTypeEnum.BOAT_WITH_ENGINE;
			}
			// Exact matching keeps this shorter code apart from the longer codes that begin with
			// it. "COMPANY_CAR_DIESEL" has already returned above, and "COMPANY_CAR_GT_2000CC_LPG"
			// passes this check and is matched further down.
			if (reader.Value.Equals(COMPANY_CAR))
			{
				return MileageCarTypeEnum.COMPANY_CAR;
			}
			if (reader.Value.Equals(MOTOR_CYCLE))
			{
				return MileageCarTypeEnum.MOTOR_CYCLE;
			}
			if (reader.Value.Equals(MOPED))
			{
				return MileageCarTypeEnum.MOPED;
			}
			if (reader.Value.Equals(ALL_TERRAIN_VEHICLE))
			{
				return MileageCarTypeEnum.ALL_TERRAIN_VEHICLE;
			}
			if (reader.Value.Equals(BOAT_WITH_ENGINE_GT_50HK))
			{
				return MileageCarTypeEnum.BOAT_WITH_ENGINE_GT_50HK;
			}
			if (reader.Value.Equals(BOAT_WITH_ENGINE_LTE_50HK))
			{
				return MileageCarTypeEnum.BOAT_WITH_ENGINE_LTE_50HK;
			}
			if (reader.Value.Equals(PRIVATE_CAR_OR_MOTOR_CYCLE))
			{
				return MileageCarTypeEnum.PRIVATE_CAR_OR_MOTOR_CYCLE;
			}
			if (reader.Value.Equals(PRIVATE_CYCLE_OR_MOPED))
			{
				return MileageCarTypeEnum.PRIVATE_CYCLE_OR_MOPED;
			}
			if (reader.Value.Equals(OTHER_VEHICLE))
			{
				return MileageCarTypeEnum.OTHER_VEHICLE;
			}
			if (reader.Value.Equals(COMPANY_CAR_LTE_1400CC_PETROL))
			{
				return MileageCarTypeEnum.COMPANY_CAR_LTE_1400CC_PETROL;
			}
			if (reader.Value.Equals(COMPANY_CAR_LTE_1400CC_LPG))
			{
				return MileageCarTypeEnum.COMPANY_CAR_LTE_1400CC_LPG;
			}
			if (reader.Value.Equals(COMPANY_CAR_LTE_1600CC_DIESEL))
			{
				return MileageCarTypeEnum.COMPANY_CAR_LTE_1600CC_DIESEL;
			}
			if (reader.Value.Equals(COMPANY_CAR_1401_2000CC_PETROL))
			{
				return MileageCarTypeEnum.COMPANY_CAR_1401_2000CC_PETROL;
			}
			if (reader.Value.Equals(COMPANY_CAR_1401_2000CC_LPG))
			{
				return MileageCarTypeEnum.COMPANY_CAR_1401_2000CC_LPG;
			}
			if (reader.Value.Equals(COMPANY_CAR_1601_2000CC_DIESEL))
			{
				return MileageCarTypeEnum.COMPANY_CAR_1601_2000CC_DIESEL;
			}
			if (reader.Value.Equals(COMPANY_CAR_GT_2000CC_PETROL))
			{
				return MileageCarTypeEnum.COMPANY_CAR_GT_2000CC_PETROL;
			}
			if (reader.Value.Equals(COMPANY_CAR_GT_2000CC_LPG))
			{
				return MileageCarTypeEnum.COMPANY_CAR_GT_2000CC_LPG;
			}
			if (reader.Value.Equals(COMPANY_CAR_GT_2000CC_DIESEL))
			{
				return MileageCarTypeEnum.COMPANY_CAR_GT_2000CC_DIESEL;
			}
			// Unrecognised or empty input ends here, so an unexpected incoming code becomes
			// UNKNOWN instead of failing deserialization.
			return MileageCarTypeEnum.UNKNOWN;
		}

		/// <summary>
		/// value is the boxed enum, and Equals on a boxed enum is true only for the same enum type
		/// with the same underlying value, so an int or another enum type never matches and ends in
		/// the final else. Each branch passes the constant to serializer.Serialize, which writes it
		/// as a JSON string token. Example: COMPANY_CAR_GT_2000CC_LPG fails 24 tests and writes
		/// "COMPANY_CAR_GT_2000CC_LPG" at the 25th.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			// The member order matches ReadJson, so writing any of the 26 named members and
			// reading the result back returns the same member.
			if (value.Equals(MileageCarTypeEnum.PRIVATE_CAR))
			{
				serializer.Serialize(writer, PRIVATE_CAR_TYPE);
			}
			else
			{
				if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_DIESEL))
				{
					serializer.Serialize(writer, COMPANY_CAR_DIESEL_TYPE);
				}
				else
				{
					if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_OTHER))
					{
						serializer.Serialize(writer, COMPANY_CAR_OTHER_TYPE);
					}
					else
					{
						if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_ELECTRICITY))
						{
							serializer.Serialize(writer, COMPANY_CAR_ELECTRICITY);
						}
						else
						{
							if (value.Equals(MileageCarTypeEnum.MOTOR_CYCLE_GT_125CC))
							{
								serializer.Serialize(writer, MOTOR_CYCLE_GT_125CC);
							}
							else
							{
								if (value.Equals(MileageCarTypeEnum.MOTOR_CYCLE_LTE_125CC))
								{
									serializer.Serialize(writer, MOTOR_CYCLE_LTE_125CC);
								}
								else
								{
									if (value.Equals(MileageCarTypeEnum.SNOW_MOBILE))
									{
										serializer.Serialize(writer, SNOW_MOBILE);
									}
									else
									{
										if (value.Equals(MileageCarTypeEnum.BOAT_WITH_ENGINE))
										{
											serializer.Serialize(writer, BOAT_WITH_ENGINE);
										}
										else
										{
											if (value.Equals(MileageCarTypeEnum.COMPANY_CAR))
											{
												serializer.Serialize(writer, COMPANY_CAR);
											}
											else
											{
												if (value.Equals(MileageCarTypeEnum.MOTOR_CYCLE))
												{
													serializer.Serialize(writer, MOTOR_CYCLE);
												}
												else
												{
													if (value.Equals(MileageCarTypeEnum.MOPED))
													{
														serializer.Serialize(writer, MOPED);
													}
													else
													{
														if (value.Equals(MileageCarTypeEnum.ALL_TERRAIN_VEHICLE))
														{
															serializer.Serialize(writer, ALL_TERRAIN_VEHICLE);
														}
														else
														{
															if (value.Equals(MileageCarTypeEnum.BOAT_WITH_ENGINE_GT_50HK))
															{
																serializer.Serialize(writer, BOAT_WITH_ENGINE_GT_50HK);
															}
															else
															{
																if (value.Equals(MileageCarTypeEnum.BOAT_WITH_ENGINE_LTE_50HK))
																{
																	serializer.Serialize(writer, BOAT_WITH_ENGINE_LTE_50HK);
																}
																else
																{
																	if (value.Equals(MileageCarTypeEnum.PRIVATE_CAR_OR_MOTOR_CYCLE))
																	{
																		serializer.Serialize(writer, PRIVATE_CAR_OR_MOTOR_CYCLE);
																	}
																	else
																	{
																		if (value.Equals(MileageCarTypeEnum.PRIVATE_CYCLE_OR_MOPED))
																		{
																			serializer.Serialize(writer, PRIVATE_CYCLE_OR_MOPED);
																		}
																		else
																		{
																			if (value.Equals(MileageCarTypeEnum.OTHER_VEHICLE))
																			{
																				serializer.Serialize(writer, OTHER_VEHICLE);
																			}
																			else
																			{
																				if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_LTE_1400CC_PETROL))
																				{
																					serializer.Serialize(writer, COMPANY_CAR_LTE_1400CC_PETROL);
																				}
																				else
																				{
																					if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_LTE_1400CC_LPG))
																					{
																						serializer.Serialize(writer, COMPANY_CAR_LTE_1400CC_LPG);
																					}
																					else
																					{
																						if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_LTE_1600CC_DIESEL))
																						{
																							serializer.Serialize(writer, COMPANY_CAR_LTE_1600CC_DIESEL);
																						}
																						else
																						{
																							if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_1401_2000CC_PETROL))
																							{
																								serializer.Serialize(writer, COMPANY_CAR_1401_2000CC_PETROL);
																							}
																							else
																							{
																								if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_1401_2000CC_LPG))
																								{
																									serializer.Serialize(writer, COMPANY_CAR_1401_2000CC_LPG);
																								}
																								else
																								{
																									if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_1601_2000CC_DIESEL))
																									{
																										serializer.Serialize(writer, COMPANY_CAR_1601_2000CC_DIESEL);
																									}
																									else
																									{
																										if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_GT_2000CC_PETROL))
																										{
																											serializer.Serialize(writer, COMPANY_CAR_GT_2000CC_PETROL);
																										}
																										else
																										{
																											if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_GT_2000CC_LPG))
																											{
																												serializer.Serialize(writer, COMPANY_CAR_GT_2000CC_LPG);
																											}
																											else
																											{
																												if (value.Equals(MileageCarTypeEnum.COMPANY_CAR_GT_2000CC_DIESEL))
																												{
																													serializer.Serialize(writer, COMPANY_CAR_GT_2000CC_DIESEL);
																												}
																												else
																												{
																													// Reached for UNKNOWN and for any member outside the
																													// 26 listed. The written code reads back as UNKNOWN,
																													// so the original member cannot be recovered.
																													serializer.Serialize(writer, UNKNOWN_CAR_TYPE);
																												}
																											}
																										}
																									}
																								}
																							}
																						}
																					}
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
