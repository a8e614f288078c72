[IMG ID]
ID=10000001
Name=Sample
Levels=2
Level0=24
Level1=22
[END-IMG ID]
[POLYGON]
Type=0x50
Label=Forest
EndLevel=1
Data0=(55.7500,37.6000),(55.7500,37.6200),(55.7600,37.6200),(55.7600,37.6000)
[END]
[POLYLINE]
Type=0x06
Label=Main street
Data0=(55.7450,37.5950),(55.7550,37.6100),(55.7650,37.6250)
Data1=(55.7450,37.5950),(55.7650,37.6250)
[END]
[POI]
Type=0x2f06
Label=Bank
Data0=(55.7520,37.6080)
[END]
